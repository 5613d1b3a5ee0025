using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using DormeVel.Services;
using Dispatcher = System.Windows.Threading.Dispatcher;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using ImageSource = System.Windows.Media.ImageSource;
using NCCEventArgs = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using PCEventArgs = System.ComponentModel.PropertyChangedEventArgs;

namespace DormeVel.ViewModels;

/// <summary>
/// One notice in the overlay's feed. Display only: it wraps a feed entry with an id and the
/// time it leaves the overlay.
/// </summary>
public sealed partial class OverlayEventViewModel(long id, EventItemViewModel item, DateTime hideAt)
    : ObservableObject
{
    /// <summary>
    /// Comes from a counter that only goes up, so it stays unique for the app's lifetime, across
    /// feed resets too.
    /// </summary>
    public long Id { get; } = id;

    public EventItemViewModel Item { get; } = item;

    public EventTone Tone => Item.Tone;

    public string Title => Item.Title;

    public string Detail => Item.Detail;

    public string Amount => Item.Amount;

    public ImageSource? GameIcon => Item.GameIcon;

    /// <summary>Past this the notice has left the overlay.</summary>
    public DateTime HideAt { get; } = hideAt;

    /// <summary>Set just before removal, so the window can play its exit transition.</summary>
    [ObservableProperty] public partial bool IsLeaving { get; set; }

    /// <summary>
    /// Notices the compact layout keeps and that linger longer: exotic and named drops.
    /// Exposed so the logic can be pinned down on its own.
    /// </summary>
    public static bool IsNotableTone(EventTone tone) =>
        tone is EventTone.Exotic or EventTone.Named;

    public bool IsNotable => IsNotableTone(Tone);
}

/// <summary>
/// The stream overlay's state, entirely separate from <see cref="MainViewModel"/>.
///
/// The overlay keeps its own short feed of notices that leave on their own after a while, and
/// offers a JSON snapshot of the session for browser sources. Whenever something visible
/// changes it raises <see cref="Changed"/>.
/// </summary>
public sealed partial class OverlayViewModel : ObservableObject
{
    /// <summary>Most notices the window shows at once.</summary>
    public const int MaxShown = 4;

    /// <summary>Routine notices leave on their own after this long.</summary>
    static readonly TimeSpan Linger = TimeSpan.FromSeconds(15);

    /// <summary>Exotic and named drops stay longer.</summary>
    static readonly TimeSpan NotableLinger = TimeSpan.FromSeconds(30);

    /// <summary>How long a notice spends leaving before it is removed.</summary>
    static readonly TimeSpan Leave = TimeSpan.FromMilliseconds(400);

    readonly MainViewModel _main;
    readonly DispatcherTimer _expiry;
    readonly List<OverlayEventViewModel> _latest = [];
    long _nextId;

    /// <summary>
    /// Counts feed resets; sent with each snapshot.
    /// </summary>
    int _session;

    /// <summary>The live window's notices, newest first. The window binds to this.</summary>
    public ObservableCollection<OverlayEventViewModel> Recent { get; } = [];

    public OverlayViewModel(MainViewModel main, Dispatcher dispatcher)
    {
        _main = main;
        // Checks four times a second, so a notice leaves at most about 250 ms after its HideAt.
        _expiry = new DispatcherTimer(
            TimeSpan.FromMilliseconds(250),
            DispatcherPriority.Background,
            (_, _) => Expire(),
            dispatcher);
        // The timer is idle until a notice arrives; only OnFeedChanged starts it, and only Expire
        // stops it, once the window is empty.
        _expiry.Stop();

        // Both handlers stay subscribed for the main view model's lifetime; nothing here detaches
        // them.
        main.Feed.Recent.CollectionChanged += OnFeedChanged;
        main.PropertyChanged += OnMainChanged;
    }

    /// <summary>Raised whenever the overlay has something new to deliver.</summary>
    public event EventHandler? Changed;

    public MainViewModel Main => _main;

    public LiveFeedViewModel Feed => _main.Feed;

    /// <summary>True when only exotic and named drops are shown.</summary>
    [ObservableProperty] public partial bool IsCompact { get; set; }

    /// <summary>The current snapshot, without consuming it.</summary>
    public string ToJson()
    {
        var feed = _main.Feed;
        var reading = _main.MainReading;
        // The keys come out camelCase; a null main reading is written as null instead of being
        // left out.
        return JsonSerializer.Serialize(new
        {
            look = _main.Settings.StreamOverlayLook ?? new StreamOverlayLook(),
            running = _main.IsRunning,
            session = _session,
            elapsed = _main.SessionElapsed,
            main = reading is null ? null : new
            {
                name = reading.Name,
                gained = _main.GainedLabel,
                gainedValue = reading.GainedValue,
                perHour = reading.PerHourValue is { } ph ? Format.Compact(ph) : null,
            },
            counts = new
            {
                items = feed.Items,
                keys = feed.Keys,
                resources = feed.Resources,
                exotics = feed.Exotics,
                named = feed.Named,
                xp = feed.XpText,
                events = feed.Events,
            },
            latest = _latest.Select(e => new
            {
                id = e.Id,
                at = e.Item.At.ToUnixTimeMilliseconds(),
                tone = e.Tone.ToString().ToLowerInvariant(),
                title = e.Title,
                detail = e.Detail,
                amount = e.Amount,
                icon = e.Item.HasGameIcon ? e.Item.Icon : null,
                notable = e.IsNotable,
            }),
        }, s_json);
    }

    static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Only additions and resets raise Changed; removals, moves and replaces from the feed are
    /// ignored.
    /// </summary>
    void OnFeedChanged(object? sender, NCCEventArgs e)
    {
        switch (e.Action)
        {
            case System.Collections.Specialized.NotifyCollectionChangedAction.Add when e.NewItems is not null:
                // Replayed history must not raise notices.
                if (_main.Feed.IsReplaying)
                {
                    return;
                }

                // One timestamp for the whole batch, so notices added together leave together.
                var now = DateTime.UtcNow;
                foreach (EventItemViewModel item in e.NewItems)
                {
                    var notable = OverlayEventViewModel.IsNotableTone(item.Tone);
                    var view = new OverlayEventViewModel(
                        ++_nextId, item, now + (notable ? NotableLinger : Linger));
                    // Every notice goes into the sent list, even in compact mode; the compact
                    // filter applies only to the window.
                    _latest.Insert(0, view);

                    // Compact mode shows exotic and named drops only.
                    if (!IsCompact || notable)
                    {
                        Recent.Insert(0, view);
                    }
                }

                // Trimmed after the whole batch, so a batch larger than MaxSent keeps only its
                // newest ten.
                if (_latest.Count > MaxSent)
                {
                    _latest.RemoveRange(MaxSent, _latest.Count - MaxSent);
                }

                while (Recent.Count > MaxShown)
                {
                    // Keep only the newest notices on screen.
                    Recent.RemoveAt(Recent.Count - 1);
                }

                // Starting the timer when it is already running has no further effect.
                if (Recent.Count > 0)
                {
                    _expiry.Start();
                }

                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                // A new session number lets browser sources notice that the feed was reset.
                _session++;
                _latest.Clear();
                Recent.Clear();
                break;

            default:
                return;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    static readonly HashSet<string> s_clockProperties =
        new(StringComparer.Ordinal) { nameof(MainViewModel.SessionElapsed), nameof(MainViewModel.IsRunning) };
    void OnMainChanged(object? sender, PCEventArgs e)
    {
        // A null property name is treated as no match, not as "everything changed".
        if (s_clockProperties.Contains(e.PropertyName ?? ""))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>How many notices the browser state exposes, ahead of the window that shows four.</summary>
    const int MaxSent = 10;

    void Expire()
    {
        var now = DateTime.UtcNow;

        // Walk backwards so removals don't shift the notices still to visit.
        for (int i = Recent.Count - 1; i >= 0; i--)
        {
            // Removal takes priority over leaving: a notice already past HideAt is removed without
            // its IsLeaving step.
            if (Recent[i].HideAt <= now)
            {
                Recent.RemoveAt(i);
            }
            else if (Recent[i].HideAt - Leave <= now)
            {
                Recent[i].IsLeaving = true;
            }
        }

        if (Recent.Count == 0)
        {
            _expiry.Stop();
        }
    }

    /// <summary>
    /// Switching compact off does not bring back routine notices that were already dropped; only
    /// new ones are shown again.
    /// </summary>
    partial void OnIsCompactChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        // Compact mode never carries routine notices: drop the ones already shown.
        for (int i = Recent.Count - 1; i >= 0; i--)
        {
            if (!Recent[i].IsNotable)
            {
                Recent.RemoveAt(i);
            }
        }
    }
}
