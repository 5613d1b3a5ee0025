using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DormeVel.Core.Events;
using DormeVel.Core.Loadouts;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>
/// Shared session feed and counters. Every signal tile is bound to this,
/// so a single parsed batch feeds the whole dashboard.
/// </summary>
public sealed partial class LiveFeedViewModel : ObservableObject
{
    private readonly Func<ItemCatalog> catalogProvider;
    private const int MaxShown = 100;

    public ObservableCollection<EventItemViewModel> Recent { get; } = new();

    [ObservableProperty] private int items;
    [ObservableProperty] private int exotics;
    [ObservableProperty] private int named;
    [ObservableProperty] private int junk;
    [ObservableProperty] private string? bestDrop;

    [ObservableProperty] private int keys;
    [ObservableProperty] private int resources;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(XpText))]
    private long xp;
    public string XpText => global::DormeVel.Services.Format.Compact(Xp);

    [ObservableProperty] private int events;

    public bool IsEmpty => Recent.Count == 0;

    public event EventHandler? ExoticFound;

    public LiveFeedViewModel(Func<ItemCatalog> catalog) { catalogProvider = catalog; }

    /// <summary>Clears the whole session: the feed and every counter.</summary>
    public void Reset()
    {
        Recent.Clear();
        // Each counter is set to zero in turn, and each one notifies its own bound tile.
        Items = Keys = Resources = Events = Exotics = Named = Junk = 0;
        Xp = 0;
        BestDrop = null;
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>True while a saved session is being replayed into a fresh Session Start.</summary>
    public bool IsReplaying { get; private set; }

    /// <summary>
    /// Folds a batch. <paramref name="replay"/> re-derives the session from a
    /// recorded file and must not celebrate a past exotic as though it were live.
    /// </summary>
    public void Add(IEnumerable<GameEvent> events, bool replay = false)
    {
        // The flag is cleared in finally so a throwing batch can't leave the feed stuck in replay
        // mode.
        IsReplaying = replay;
        try
        {
            AddEvents(events, announce: !replay);
        }
        finally
        {
            IsReplaying = false;
        }
    }

    /// <param name="announce">
    /// False while a saved session is being indexed: loading Session Start
    /// must not celebrate — or replay — an exotic that is already in the past.
    /// </param>
    private void AddEvents(IEnumerable<GameEvent> events, bool announce)
    {
        var newExotic = false;

        foreach (var e in events)
        {
            var item = EventItemViewModel.From(e, catalogProvider());
            // Each event goes to the front, so after a batch the newest sits at index 0 and the
            // feed reads newest first; the batch is trimmed to MaxShown only once it is all in.
            Recent.Insert(0, item);

            switch (e.Kind)
            {
                case GameEventKind.Item:
                    Items++;
                    switch (item.Tone)
                    {
                        case EventTone.Junk:   Junk++; break;
                        case EventTone.Exotic:
                            Exotics++;
                            BestDrop = e.Name;
                            newExotic = true;
                            break;
                        case EventTone.Named:
                            Named++;
                            // Named is already counted above, so BestDrop keeps the latest exotic
                            // once any exotic has been seen this session.
                            if (Exotics == 0) BestDrop = e.Name;   // until an exotic drops
                            break;
                    }
                    break;

                // Clamp a single line so a corrupt amount can't inflate the key count.
                case GameEventKind.Key:
                    // A missing amount counts as one key; an amount of 5000 adds only 1000, and
                    // the cast to int is always safe after the clamp.
                    Keys += (int)Math.Min(e.Amount ?? 1, 1000);
                    break;
                case GameEventKind.Resource: Resources++; break;
                // XP is a long and a missing amount adds nothing, unlike keys.
                case GameEventKind.Xp:   Xp += e.Amount ?? 0; break;
                case GameEventKind.Banner:    Events++; break;
            }
        }

        while (Recent.Count > MaxShown) Recent.RemoveAt(Recent.Count - 1);
        // IsEmpty is computed from Recent, so it has to be raised by hand after the feed changes.
        OnPropertyChanged(nameof(IsEmpty));

        // Raised at most once per batch, after every counter is updated, however many exotics the
        // batch held.
        if (newExotic && announce) ExoticFound?.Invoke(this, EventArgs.Empty);
    }
}
