/*
 * Turns a TrackingSession into bindable text and lists for a session card. SessionItemViewModel
 * keeps an ItemCatalog and calls Update from its constructor; Update can be called again with a
 * newer session, and each call recomputes every derived property. Those properties are the title
 * and lengths, the main-region recap, a one-line summary, event rows and totals, key names, sync
 * status and one RegionStatsViewModel per region that is not retired. For sync status, a recorded
 * upload time wins over a stored error. RegionStatsViewModel keeps the session and its stats and
 * formats each value only when it is read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DormeVel.Core.Events;
using DormeVel.Core.Loadouts;
using DormeVel.Services;
using DormeVel.Core.Sessions;

namespace DormeVel.ViewModels;

public sealed partial class SessionItemViewModel : ObservableObject
{
    private readonly ItemCatalog _catalog;

    public SessionItemViewModel(TrackingSession session, bool syncEnabled, ItemCatalog catalog)
    {
        // Assigned before Update runs, because Update passes the catalog to SessionRecap.From and
        // EventItemViewModel.From.
        _catalog = catalog;
        Update(session, syncEnabled);
    }

    public TrackingSession Session { get; private set; }
    public Guid Id => Session.Id;

    [ObservableProperty] public partial string Title { get; private set; } = "";
    [ObservableProperty] public partial string Duration { get; private set; } = "";
    [ObservableProperty] public partial string Length { get; private set; } = "";

    // The one region this session was about. Recomputed on every refresh (which live
    // sessions get) so it follows the player between maps.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MainName), nameof(GainedText), nameof(RateText), nameof(MainSamples), nameof(HasMainChart))]
    public partial SessionRecap Recap { get; private set; }

    public string MainName => Recap.Main?.Name ?? "";
    /// <summary>
    /// Positive gains get a leading plus, zero gets no sign, and a null gain shows a dash.
    /// </summary>
    public string GainedText => Recap.Gained is { } g ? (g > 0 ? "+" : "") + Format.Compact(g) : "–";
    public string RateText => Recap.PerHour is { } rate ? Format.Rate(rate) : "";
    public IReadOnlyList<SessionSample> MainSamples => Recap.Main?.Samples ?? [];
    /// <summary>
    /// A line chart needs two points, so with zero or one sample this is false.
    /// </summary>
    public bool HasMainChart => MainSamples.Count >= 2;
    /// <summary>
    /// Clamped to at least one second, so a session of zero length still gives a nonzero value.
    /// </summary>
    public double DurationSeconds => Math.Max(1, Session.Duration.TotalSeconds);

    [ObservableProperty] public partial string Summary { get; private set; } = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSynced))] public partial SyncState SyncState { get; private set; } = SyncState.Local;
    public bool IsSynced => SyncState == SyncState.Synced;
    [ObservableProperty] public partial string SyncText { get; private set; } = "";
    [ObservableProperty] public partial IReadOnlyList<RegionStatsViewModel> Regions { get; private set; } = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEvents))] public partial IReadOnlyList<EventItemViewModel> Events { get; private set; } = [];
    public bool HasEvents => Events.Count > 0;
    [ObservableProperty] public partial string EventTotals { get; private set; } = "";
    [ObservableProperty] public partial string KeyNames { get; private set; } = "";

    public override string ToString() => Title;

    // "1 item · 2 keys · 14 loot pickups · +364 XP from awards" - what a freebooter actually
    // wants to see, without listing every item by name.
    private static string Totals(IReadOnlyList<SessionEvent> events)
    {
        var parts = new List<string>();
        // Zero counts are skipped and one uses the singular; larger counts use N0 grouping, so
        // 1200 items becomes "1,200 items" in an English culture.
        void Add(int count, string one, string many)
        {
            if (count > 0) parts.Add(count == 1 ? $"1 {one}" : $"{count:N0} {many}");
        }

        Add(events.Count(e => e.Kind == GameEventKind.Item),    "item",        "items");
        // Keys are summed by Amount, and a missing Amount counts as one, so one event with Amount
        // 3 adds three keys; the other kinds count events.
        Add((int)events.Where(e => e.Kind == GameEventKind.Key).Sum(e => e.Amount ?? 1),  "key",         "keys");
        Add(events.Count(e => e.Kind == GameEventKind.Resource),    "loot pickup", "loot pickups");

        // A missing Amount adds nothing, and the XP part is left out unless the total is positive.
        var xp = events.Where(e => e.Kind == GameEventKind.Xp).Sum(e => e.Amount ?? 0);
        if (xp > 0) parts.Add($"+{Format.Compact(xp)} XP from awards");

        Add(events.Count(e => e.Kind == GameEventKind.Banner),    "event",      "events");
        Add(events.Count(e => e.Kind == GameEventKind.Received),     "chat drop",  "chat drops");
        return string.Join(" · ", parts);
    }

    public void Update(TrackingSession session, bool syncEnabled)
    {
        Session = session;
        Title = Format.When(session.StartedAt);
        Duration = Format.Duration(session.Duration);
        Length = Format.Span(session.Duration);
        Recap = SessionRecap.From(session, _catalog);   // re-picked on every refresh: maps change mid-session
        // DurationSeconds is computed from Session and has no backing field, so its change is
        // raised by hand once Session is replaced.
        OnPropertyChanged(nameof(DurationSeconds));

        // Retired regions are removed once here, and this array feeds both the summary and the
        // Regions list.
        var regions = session.Regions
            .Where(r => !RetiredRegions.IsRetired(r.Name))
            .ToArray();
        // Top few by size of change - this is what the run is about.
        var gainers = regions
            .Where(r => r.Kind == Core.Regions.RegionValueKind.Integer && r.Gained is { } g && g != 0)
            .OrderByDescending(r => Math.Abs(r.Gained!.Value))
            .ToArray();
        // Only integer regions with a non-null, nonzero gain qualify, ordered by absolute change:
        // gains of +50, -80 and +10 order as -80, +50, +10, so two are named and "+1 more"
        // follows.
        var parts = gainers.Take(2).Select(r => $"{r.Name} {Format.Change(r.Gained)}").ToList();
        var more = gainers.Length - 2;
        if (more > 0) parts.Add($"+{more} more");

        var keys      = session.Events.Where(e => e.Kind == GameEventKind.Key).Sum(e => e.Amount ?? 1);
        var items     = session.Events.Count(e => e.Kind == GameEventKind.Item);
        if (keys > 0)  parts.Add(keys == 1 ? "1 key"  : $"{keys} keys");
        if (items > 0) parts.Add(items == 1 ? "1 item" : $"{items} items");
        // The fallback text appears only when there are no gainers, keys or items.
        Summary = parts.Count == 0 ? "Nothing was read" : string.Join(" · ", parts);

        // Stored events keep only an offset in seconds, and adding it to StartedAt rebuilds the
        // absolute time the event row needs.
        Events = session.Events.Select(e => EventItemViewModel.From(
            new Core.Events.GameEvent(session.StartedAt.AddSeconds(e.OffsetSeconds), e.Kind, e.Name, e.Amount, e.Junk, e.Agent), _catalog)).ToArray();
        EventTotals = Totals(session.Events);
        // Names are grouped ignoring case, and each group is labelled with its first event's
        // spelling: "Rusty Key" (no Amount) plus "rusty key" (Amount 2) gives "3× Rusty Key".
        KeyNames = string.Join(", ", session.Events.Where(e => e.Kind == GameEventKind.Key)
            .GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => $"{g.Sum(e => e.Amount ?? 1)}× {g.Key}"));

        (SyncState, SyncText) = session switch
        {
            { SyncedAt: { } at }      => (SyncState.Synced, $"Saved to tracker.example {at.ToLocalTime():d MMM, HH:mm}"),
            { SyncError: { } error }  => (SyncState.Failed, "Not uploaded: " + error),
            _ when syncEnabled        => (SyncState.Pending, "Waiting to upload"),
            _                         => (SyncState.Local,   "On this PC only"),
        };
        // New region view models are built on every Update, so the Regions property always
        // receives a fresh array.
        Regions = regions.Select(r => new RegionStatsViewModel(session, r)).ToArray();
    }
}

/// <summary>One region's numbers for one session, in a shape a card can bind straight to.</summary>
public sealed class RegionStatsViewModel(TrackingSession session, RegionSessionStats stats)
{
    public string Name => stats.Name;
    public bool IsNumber => stats.Kind == Core.Regions.RegionValueKind.Integer;
    public bool HasChart => stats.Samples.Count >= 2;

    public string Gained => Format.Change(stats.Gained);
    public string PerHour => Format.Rate(session.PerHour(stats));
    /// <summary>
    /// A region with no first reading shows "No reading" instead of a first-to-last span.
    /// </summary>
    public string Range => stats.First is null
        ? "No reading"
        : Format.Number(stats.First) + " → " + Format.Number(stats.Last);
    public string Details
    {
        get
        {
            // Low and high appear only when Min has a value: Changes 1, Min 3 and Max 9 give "low
            // 3 · high 9 · 1 change".
            var changes = stats.Changes == 1 ? "1 change" : $"{stats.Changes:N0} changes";
            return stats.Min is null
                ? changes
                : $"low {Format.Number(stats.Min)} · high {Format.Number(stats.Max)} · {changes}";
        }
    }
    public IReadOnlyList<SessionSample> Samples => stats.Samples;
    /// <summary>
    /// Same one-second floor as the session item, so a zero-length session still yields a nonzero
    /// value.
    /// </summary>
    public double DurationSeconds => Math.Max(1, session.Duration.TotalSeconds);
    public DateTimeOffset StartedAt => session.StartedAt;
}
