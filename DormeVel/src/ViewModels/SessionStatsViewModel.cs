/*
 * Turns one SessionStats snapshot for a period into display text and lists for the History tab.
 * The constructor formats records, chart bars and source shares once, while the simple totals are
 * formatted from the kept Stats on each read. Drop rows are held unfiltered and filtered on demand
 * by DropFilter. Changing the filter raises change notices for Drops and DropsNote, and it clears
 * a selected drop that the filter now hides.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using DormeVel.Core.Sessions;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>
/// Every total the History tab shows for a period of saved sessions: time, rates,
/// drops, records, the rate chart and the sources the main stat came from.
/// </summary>
public sealed partial class SessionStatsViewModel : ObservableObject
{
    public SessionStatsViewModel(SessionStats stats, StatsPeriod period, string dropFilter)
    {
        // Rows are built once here, and Drops filters this same list, so the selection can be
        // checked against filtered results by instance.
        _drops = stats.Drops.Select(d => new DropRowViewModel(d)).ToList();
        Stats = stats;
        PeriodText = period switch
        {
            StatsPeriod.Week => "the last 7 days",
            StatsPeriod.Month => "the last 30 days",
            _ => "all your sessions",
        };

        // A missing main stat name falls back to "XP". Record titles and source amounts use the
        // name as given, and only MainName uses the upper-cased form.
        var main = stats.MainName ?? "XP";
        MainName = main.ToUpperInvariant();

        // Records keep a fixed order: best rate, most exotics, then longest session. Each is added
        // only when its stat exists, so there can be none.
        var records = stats.BestRate is { } rate
            ? new[] { new SessionRecordViewModel("Best " + main + "/h", Format.Rate(rate.PerHour), Format.When(rate.StartedAt) + " · " + Format.Span(rate.Duration), rate.SessionId) }
            : Array.Empty<SessionRecordViewModel>();
        if (stats.MostExotics is { } exotics)
            records = records
                .Concat(new[] { new SessionRecordViewModel("Most exotics", exotics.Count.ToString(CultureInfo.CurrentCulture), Format.When(exotics.StartedAt), exotics.SessionId) })
                .ToArray();
        if (stats.Longest is { } longest)
            records = records
                .Concat(new[] { new SessionRecordViewModel("Longest session", Format.Span(longest.Duration), Format.When(longest.StartedAt), longest.SessionId) })
                .ToArray();
        Records = records;

        // Bar heights are scaled against the tallest rate in this window of at most 40 sessions,
        // not against all sessions.
        var window = stats.Rates.TakeLast(ChartSessions).ToList();
        var tallest = window.Count == 0 ? 0 : window.Max(r => r.PerHour);
        Bars = window.Select(r =>
        {
            // For example, 300/h against a tallest 1200/h gives a height of 0.25, and 10/h gives
            // the 0.02 floor so it stays visible. If no rate in the window is above zero, every
            // bar gets 0.02.
            var height = tallest > 0 ? Math.Clamp(r.PerHour / tallest, 0.02, 1) : 0.02;
            var caption = $"{Format.When(r.StartedAt)} · {Format.Rate(r.PerHour)} · {Format.Span(r.Duration)}";
            return new RateBarViewModel(height, caption, r.SessionId == stats.BestRate?.SessionId, r.SessionId);
        }).ToList();

        // Where the main stat came from, each source with its share.
        XpSources = stats.XpSources
            .Select(s => new XpSourceViewModel(s.Name, Format.Compact(s.Xp) + " " + main, s.Share))
            .ToList();

        // This is set after _drops exists, because setting it runs OnDropFilterChanged, which
        // reads Drops. A null filter becomes empty, which shows every drop.
        DropFilter = dropFilter ?? "";
    }

    public SessionStats Stats { get; }
    /// <summary>True when nothing has been saved for the period.</summary>
    public bool IsEmpty => Stats.Sessions == 0;

    public string PeriodText { get; }
    public string MainName { get; }

    public string TimeText => Format.Span(Stats.Time);
    public string SessionsText => Stats.Sessions == 1 ? "1 session" : $"{Stats.Sessions} sessions";
    /// <summary>
    /// Zero or a missing gain shows the dash.
    /// </summary>
    public string GainedText => Stats.Gained is > 0 and var gained ? "+" + Format.Compact(gained) : "–";

    public string RateText => Stats.PerHour is { } rate ? Format.Rate(rate) + " on average" : "not read yet";
    public int Exotics => Stats.Exotics;
    public string ExoticsEvery => Stats.TimePerExotic is { } span ? "1 every " + Format.Span(span) : "none yet";
    public int Named => Stats.Named;
    public string NamedEvery => Stats.TimePerNamed is { } span ? "1 every " + Format.Span(span) : "none yet";
    /// <summary>
    /// OfType drops the null parts, so 12 items, no junk and 1 key read "12 items · 1 key".
    /// </summary>
    public string ItemsText =>
        string.Join(" · ", new[]
        {
            Stats.Items == 1 ? "1 item" : Stats.Items.ToString("N0", CultureInfo.CurrentCulture) + " items",
            Stats.Junk > 0 ? Stats.Junk.ToString("N0", CultureInfo.CurrentCulture) + " as junk" : null,
            Stats.Keys > 0 ? Stats.Keys == 1 ? "1 key" : Stats.Keys.ToString("N0", CultureInfo.CurrentCulture) + " keys" : null,
        }.OfType<string>()
         );

    public IReadOnlyList<SessionRecordViewModel> Records { get; }
    public bool HasRecords => Records.Count > 0;

    public IReadOnlyList<RateBarViewModel> Bars { get; }

    public IReadOnlyList<XpSourceViewModel> XpSources { get; }
    public bool HasXpSources => XpSources.Count > 0;

    /// <summary>How many of the latest sessions the chart shows.</summary>
    private const int ChartSessions = 40;
    /// <summary>
    /// A single bar is not drawn as a chart.
    /// </summary>
    public bool HasChart => Bars.Count >= 2;
    /// <summary>
    /// With exactly 40 sessions, the note still reads as every session.
    /// </summary>
    public string ChartNote => Stats.Rates.Count <= ChartSessions ? "Each session, oldest first" : $"The last {ChartSessions} sessions";

    public bool HasDrops => _drops.Count > 0;

    /// <summary>Filters <see cref="Drops"/> to the items whose name contains it,
    /// case-insensitively.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Drops), nameof(DropsNote))]
    public partial string DropFilter { get; set; } = "";

    readonly IReadOnlyList<DropRowViewModel> _drops;

    /// <summary>
    /// The filter is trimmed before matching, and a whitespace-only filter shows every row. A
    /// non-blank filter builds a new list on each read.
    /// </summary>
    public IReadOnlyList<DropRowViewModel> Drops =>
        string.IsNullOrWhiteSpace(DropFilter)
            ? _drops
            : _drops.Where(d => d.Name.Contains(DropFilter.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The note appears only when drops exist but the filter hides all of them.
    /// </summary>
    public string? DropsNote => HasDrops && Drops.Count == 0 ? "No item has “" + DropFilter.Trim() + "” in its name." : null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedDrop))]
    public partial DropRowViewModel? SelectedDrop { get; set; }

    public bool HasSelectedDrop => SelectedDrop is not null;

    partial void OnDropFilterChanged(string value)
    {
        // An explanation of a row the filter no longer shows is one nobody can find back.
        if (SelectedDrop is not null && !Drops.Contains(SelectedDrop))
            SelectedDrop = null;
    }
}
