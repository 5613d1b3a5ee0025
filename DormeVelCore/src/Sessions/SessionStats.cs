using DormeVel.Core.Events;
using DormeVel.Core.Loadouts;

namespace DormeVel.Core.Sessions;

public sealed record SessionStats
{
    private const int TopSources = 5;

    /// <summary>
    /// A stretch this short is measuring before the game has warmed up — its per-hour reading would
    /// outrank the honest ones.
    /// </summary>
    public static readonly TimeSpan MinForRecord = TimeSpan.FromMinutes(10);

    public required int Sessions { get; init; }
    public required TimeSpan Time { get; init; }

    /// <summary>The weapon of the first run that recorded one.</summary>
    public required string? MainName { get; init; }

    /// <summary>XP earned across the recorded runs. Null when none of them recorded any.</summary>
    public required long? Gained { get; init; }
    public required double? PerHour { get; init; }

    /// <summary>Every recorded pickup, trash included.</summary>
    public required int Items { get; init; }

    /// <summary>Pickups that sold for scrap.</summary>
    public required int Junk { get; init; }

    /// <summary>Named pickups.</summary>
    public required int Named { get; init; }

    public required int Exotics { get; init; }
    public required int Keys { get; init; }

    /// <summary>Null when no run lasted long enough to measure.</summary>
    public required SessionRate? BestRate { get; init; }

    /// <summary>Null when no run recorded an exotic.</summary>
    public required SessionCount? MostExotics { get; init; }

    /// <summary>Null when no runs were kept.</summary>
    public required SessionRate? Longest { get; init; }

    /// <summary>Every measured run's rate, in the order the runs started.</summary>
    public IReadOnlyList<SessionRate> Rates { get; init; } = [];

    /// <summary>Where the XP came from. Empty when none of them recorded any.</summary>
    public IReadOnlyList<XpSource> XpSources { get; init; } = [];

    public IReadOnlyList<ItemDrops> Drops { get; init; } = [];

    /// <summary>Playtime per exotic — null without one.</summary>
    public TimeSpan? TimePerExotic => Exotics > 0 ? Time / Exotics : null;

    /// <summary>Null without one.</summary>
    public TimeSpan? TimePerNamed => Named > 0 ? Time / Named : null;

    /// <summary>
    /// Everything the parser attributed across a stretch of runs.
    /// </summary>
    public static SessionStats From(IEnumerable<TrackingSession> sessions, ItemCatalog catalog)
    {
        // Runs are sorted by start, which makes MainName come from the earliest run and keeps
        // Rates in start order.
        var ordered = sessions.OrderBy(s => s.StartedAt).ToList();
        var recaps = ordered.Select(s => (s, Recap: SessionRecap.From(s, catalog))).ToList();
        var reported = recaps.Where(r => r.Recap.Gained is not null).ToList();
        var rates = recaps.Where(r => r.Recap.PerHour is not null).Select(r =>
            new SessionRate(r.s.Id, r.s.StartedAt, r.s.Duration, r.Recap.PerHour!.Value)).ToList();

        // Only positive XP events feed the source breakdown, so each source's share is a fraction
        // of the positive total (for example, 400 of 2,000 gives 0.2).
        var events = ordered.SelectMany(s => s.Events).Where(e => e.Kind == GameEventKind.Xp && e.Amount > 0).ToList();
        var awardXp = events.Sum(e => e.Amount!.Value);

        var longest = ordered.MaxBy(s => s.Duration);

        return new SessionStats
        {
            Sessions = ordered.Count,
            Time = TimeSpan.FromTicks(ordered.Sum(s => s.Duration.Ticks)),
            MainName = recaps.Select(r => r.Recap.Main?.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)),
            Gained = reported.Count == 0 ? null : reported.Sum(r => Math.Max(0L, r.Recap.Gained!.Value)),
            PerHour = reported.Sum(r => Math.Max(0L, r.Recap.Gained!.Value)) is var gained
                && reported.Sum(r => r.s.Duration.Ticks) is var ticks
                && TimeSpan.FromTicks(ticks) >= TimeSpan.FromMinutes(1)
                    ? gained / TimeSpan.FromTicks(ticks).TotalHours : null,
            Items = recaps.Sum(r => r.Recap.Items),
            Junk = recaps.Sum(r => r.Recap.Junk),
            Named = recaps.Sum(r => r.Recap.Named),
            Exotics = recaps.Sum(r => r.Recap.Exotics),
            Keys = recaps.Sum(r => r.Recap.Keys),
            BestRate = rates.Where(r => r.Duration >= MinForRecord).MaxBy(r => r.PerHour),
            MostExotics = recaps.Where(r => r.Recap.Exotics > 0)
                .OrderByDescending(r => r.Recap.Exotics)
                .Select(r => new SessionCount(r.s.Id, r.s.StartedAt, r.Recap.Exotics))
                .FirstOrDefault(),
            Longest = longest is null ? null : new SessionRate(
                longest.Id, longest.StartedAt, longest.Duration,
                rates.FirstOrDefault(r => r.SessionId == longest.Id)?.PerHour ?? 0),
            Rates = rates,
            XpSources = awardXp <= 0 ? [] : events.GroupBy(e => SessionRecap.XpReason(e.Name), StringComparer.OrdinalIgnoreCase)
                .Select(g => (Source: g.Key, Xp: g.Sum(e => e.Amount!.Value)))
                .OrderByDescending(g => g.Xp).Take(TopSources)
                .Select(g => new XpSource(g.Source, g.Xp, (double)g.Xp / awardXp)).ToList(),
            Drops = DropsOf(ordered, catalog),
        };
    }

    private static List<ItemDrops> DropsOf(IReadOnlyList<TrackingSession> sessions, ItemCatalog catalog)
    {
        var drops = new Dictionary<string, List<(string Name, ItemDrop Drop)>>(StringComparer.Ordinal);

        foreach (var session in sessions)
        foreach (var ev in session.Events)
        {
            // Scrap pickups are left out of the drop history.
            if (ev.Kind != GameEventKind.Item || ev.Junk)
                continue;

            var name = FeedNames.Item(ev.Name.Trim());
            var key = Key(name);
            // A name with no letters or digits folds to an empty key and is skipped.
            if (key.Length == 0)
                continue;

            if (!drops.TryGetValue(key, out var list))
                drops[key] = list = [];

            // The drop time is the run's start plus the event's offset.
            list.Add((name, new ItemDrop(session.StartedAt.AddSeconds(ev.OffsetSeconds), session.Id)));
        }

        return drops.Values.Select(drops =>
        {
            // Spellings that fold to the same key share one entry, shown under the most frequent
            // spelling. On a tie, the spelling seen first wins, because the sort is stable.
            var name = drops.GroupBy(d => d.Name).OrderByDescending(g => g.Count()).First().Key;
            return new ItemDrops(name, catalog.Rarity(name),
                drops.Select(d => d.Drop).OrderBy(d => d.At).ToList());
        }).OrderByDescending(d => d.Rarity).ThenByDescending(d => d.Count)
            .ThenByDescending(d => d.Last).ToList();
    }

    /// <summary>
    /// This drops everything but letters and digits and lowercases invariantly, so "Foo-Bar 2" and
    /// "foo bar2" both give "foobar2".
    /// </summary>
    private static string Key(string name) =>
        new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}

/// <summary>One run's rate, for the records.</summary>
public sealed record SessionRate(Guid SessionId, DateTimeOffset StartedAt, TimeSpan Duration, double PerHour);

/// <summary>One run's count, for the records.</summary>
public sealed record SessionCount(Guid SessionId, DateTimeOffset StartedAt, int Count);
