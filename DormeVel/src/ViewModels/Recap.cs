using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>
/// One line called out beside a completed run.
/// </summary>
public sealed record RecapHighlight(
    EventTone Tone,
    string Label,
    string Value,
    double? Share = null,
    bool ToneValue = false)
{
    /// <summary>The share for the small coloured bar, 0–100.</summary>
    public double SharePercent => (Share ?? 0) * 100;
}

/// <summary>
/// One completed run as the History page frames it: headline, when, what it was worth, and the
/// charts the analysis already computed. Everything is derived from the stored
/// <see cref="DormeVel.Core.Sessions.SessionRecap"/>; nothing here reaches into live tracking.
/// </summary>
public sealed class RecapViewModel
{
    public RecapViewModel(SessionItemViewModel item)
    {
        Item = item;
        var session = item.Session;
        var recap = item.Recap;
        Recap = recap;

        MainName = recap.Main?.Name ?? "";
        // A zero gain is printed without a sign. With no main reading, or no gain, the headline is
        // only the duration.
        Title = recap.Gained is { } gained && MainName.Length > 0
            ? $"{Format.Span(session.Duration)} · {(gained > 0 ? "+" : "")}{Format.Compact(gained)} {MainName}"
            : Format.Span(session.Duration) + " tracked";

        var started = session.StartedAt.ToLocalTime();
        // Today and Yesterday follow the local clock when the card is built, so the label goes
        // stale after midnight.
        var day = started.Date == DateTime.Today
            ? "Today"
            : started.Date == DateTime.Today.AddDays(-1) ? "Yesterday" : $"{started:ddd d MMM}";
        // Only times are shown for the end, so a run that goes past midnight reads like a later
        // time on the same day.
        When = $"{day}, {started:HH:mm} – {session.EndedAt.ToLocalTime():HH:mm}";

        // What to call out beside the chart: best drop, top XP source, pickups, then pace or
        // other counts.
        var lines = new List<RecapHighlight>();
        if (recap.BestDrop is { } drop)
        {
            // Any rarity other than exotic is shown as named.
            lines.Add(new RecapHighlight(
                drop.Rarity == DormeVel.Core.Loadouts.ItemRarity.Exotic ? EventTone.Exotic : EventTone.Named,
                drop.Rarity == DormeVel.Core.Loadouts.ItemRarity.Exotic ? "Best drop · exotic" : "Best drop · named",
                drop.Name, ToneValue: true));
        }

        if (recap.TopXpSource is { } source)
        {
            lines.Add(new RecapHighlight(
                EventTone.Xp, $"Top XP source · {source.Share:P0}", source.Name, source.Share));
        }

        if (recap.Items > 0)
        {
            var parts = new List<string> { recap.Items == 1 ? "1 item" : $"{recap.Items} items" };
            if (recap.Named > 0)
            {
                parts.Add($"{recap.Named} named");
            }
            if (recap.Junk > 0)
            {
                parts.Add($"{recap.Junk} junk");
            }

            lines.Add(new RecapHighlight(EventTone.Named, "Picked up", string.Join(" · ", parts)));
        }

        // The duration check keeps the division away from a zero span. Example: 3 exotics over 90
        // minutes gives one every 30 minutes.
        if (recap.Exotics > 0 && session.Duration > TimeSpan.Zero)
        {
            lines.Add(new RecapHighlight(
                EventTone.Goal, "Pace", "1 exotic every " + Format.Span(session.Duration / recap.Exotics)));
        }
        else if (recap.Loot > 0 || recap.Events > 0)
        {
            lines.Add(new RecapHighlight(
                EventTone.Loot, "Also", $"{recap.Loot} loot pickups · {recap.Events} announcements"));
        }

        Highlights = lines;
    }

    /// <summary>The stored entry behind the card.</summary>
    public SessionItemViewModel Item { get; }

    /// <summary>The analysis behind the card.</summary>
    public DormeVel.Core.Sessions.SessionRecap Recap { get; }

    public string Title { get; }

    public string When { get; }

    public string MainName { get; }

    /// <summary>The headline's label, named after the main reading when there is one.</summary>
    public string GainedLabel => MainName.Length > 0 ? MainName.ToUpperInvariant() + " GAINED" : "GAINED";

    public string RateLabel => MainName.Length > 0 ? MainName.ToUpperInvariant() + " PER HOUR" : "PER HOUR";

    /// <summary>
    /// Copies the value, so a recap with no gain gives null here too.
    /// </summary>
    public double? Gained => Recap.Gained is { } value ? value : null;

    public double? PerHour => Recap.PerHour;

    public string ItemsDetail => Recap.Exotics > 0
        ? Recap.Exotics == 1 ? "1 exotic" : $"{Recap.Exotics} exotics"
        : Recap.Named > 0 ? $"{Recap.Named} named" : "picked up";

    public IReadOnlyList<RecapHighlight> Highlights { get; }

    public IReadOnlyList<DormeVel.Core.Sessions.SessionSample> Samples =>
        Recap.Main?.Samples ?? [];

    /// <summary>
    /// A line chart needs at least two points.
    /// </summary>
    public bool HasChart => Samples.Count >= 2;

    /// <summary>
    /// Never below one second, so a zero-length run does not give the chart a zero time span.
    /// </summary>
    public double DurationSeconds => Math.Max(1, Item.Session.Duration.TotalSeconds);

    public DateTimeOffset StartedAt => Item.Session.StartedAt;
}
