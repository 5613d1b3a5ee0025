using System.Text.RegularExpressions;
using DormeVel.Core.Events;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Sessions;

/// <summary>
/// The haul from one tracking session, distilled to the handful of things worth saying: how long,
/// what the main region earned and at what rate, what dropped, and how much was personal XP. Pure
/// so the deck's writer and the tests agree on every number they share.
/// </summary>
public sealed partial record SessionRecap
{
    /// <summary>Whether the region is the <c>XP</c> report.</summary>
    public static bool IsXp(string regionName) => string.Equals(
        regionName.Trim(), "XP", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The region to recap among the integer regions that are not retired: the <c>XP</c> report if
    /// there is one, else the one with the biggest move — a draining stockpile counts, a region with
    /// no gain on record counts as no move — and else the first of them.
    /// </summary>
    public static RegionSessionStats? MainRegion(IEnumerable<RegionSessionStats> regions)
    {
        var all = regions.Where(r => r.Kind == RegionValueKind.Integer && !RetiredRegions.IsRetired(r.Name))
            .ToArray();
        // The XP report wins even with a smaller move. Otherwise only uncapped regions are ranked,
        // by absolute change, so a loss of 500 outranks a gain of 200. Capped regions remain
        // reachable only through the final fallback to the first region.
        return all.FirstOrDefault(r => IsXp(r.Name))
            ?? all.Where(r => !r.Capped).OrderByDescending(r => Math.Abs(r.Gained ?? 0)).FirstOrDefault()
            ?? all.FirstOrDefault();
    }

    /// <summary>The reason behind an XP line, without its leading count.</summary>
    public static string XpReason(string name) => CountPrefix().Replace(name.Trim(), "");

    public required TimeSpan Duration { get; init; }
    public RegionSessionStats? Main { get; init; }
    public long? Gained { get; init; }
    public double? PerHour { get; init; }
    public int Items { get; init; }
    public int Junk { get; init; }
    public int Named { get; init; }
    public int Exotics { get; init; }
    public int Keys { get; init; }
    public int Loot { get; init; }
    public long AwardXp { get; init; }
    public int Events { get; init; }
    public SessionDrop? BestDrop { get; init; }
    public XpSource? TopXpSource { get; init; }

    public static SessionRecap From(TrackingSession session, ItemCatalog catalog)
    {
        var main = MainRegion(session.Regions);

        var items = session.Events.Where(e => e.Kind == GameEventKind.Item).ToArray();
        // Junk still counts toward Items, but never toward rarity counts or the best drop.
        var drops = items.Where(e => !e.Junk).Select(e => (e.Name, catalog.Rarity(e.Name))).ToArray();
        // LastOrDefault picks the most recent exotic. A miss yields a default tuple whose name is
        // null, which is why the next line tests Item1 rather than the tuple.
        var exotic = drops.LastOrDefault(r => r.Item2 == ItemRarity.Exotic);
        // Any exotic beats every named item; the named fallback is also the latest one.
        var best = exotic.Item1 is not null ? exotic
                : drops.LastOrDefault(r => r.Item2 == ItemRarity.Named);

        // Only positive awards count, so zero or negative XP lines affect neither the total nor
        // the source shares.
        var award = session.Events.Where(e => e.Kind == GameEventKind.Xp && e.Amount > 0).ToArray();
        var xp = award.Sum(e => e.Amount ?? 0);
        // Grouping strips the leading count and ignores case, so "5x Kill" and "kill" merge into
        // one source.
        var topSource = award.GroupBy(e => XpReason(e.Name), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Reason: g.Key, Amount: g.Sum(e => e.Amount ?? 0)))
            .OrderByDescending(g => g.Amount).FirstOrDefault();

        return new SessionRecap
        {
            Duration = session.Duration,
            Main = main,
            Gained = main?.Gained,
            PerHour = main is null ? null : session.PerHour(main),
            Items = items.Length,
            Junk = items.Count(e => e.Junk),
            Named = drops.Count(r => r.Item2 == ItemRarity.Named),
            Exotics = drops.Count(r => r.Item2 == ItemRarity.Exotic),
            Keys = (int)Math.Min(session.Events.Where(e => e.Kind == GameEventKind.Key)
                .Sum(e => e.Amount ?? 1), int.MaxValue),
            Loot = session.Events.Count(e => e.Kind == GameEventKind.Resource),
            AwardXp = xp,
            Events = session.Events.Count(e => e.Kind == GameEventKind.Banner),
            BestDrop = best.Item1 is null ? null : new SessionDrop(best.Item1, best.Item2),
            TopXpSource = topSource.Reason is null || xp <= 0 ? null
                : new XpSource(topSource.Reason, topSource.Amount, (double)topSource.Amount / xp),
        };
    }

    /// <summary>Only a leading count, so a line that reads "5x …" loses the "5x" there and nowhere else.</summary>
    [GeneratedRegex(@"^\d+\s*x\s+", RegexOptions.IgnoreCase)] private static partial Regex CountPrefix();
}
