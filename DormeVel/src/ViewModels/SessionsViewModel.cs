/*
 * Keeps the Sessions page's list of saved tracking sessions in step with SessionStore and uploads
 * the ones not yet synced through the account's session API. Refresh rebuilds the list from the
 * store, and OnSessionFinished puts a new session at the top; every list change recomputes the
 * seven-day summary and, outside a bulk reload, the stats panel. SyncPendingAsync uploads oldest
 * first, writes each result back to the store and the list through Save, and on transient failures
 * arms a dispatcher timer that calls it again. Account state changes trigger a refresh and, once
 * signed in, a sync.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Sessions;
using DormeVel.Services;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace DormeVel.ViewModels;

/// <summary>The Sessions page: a list of every tracking session on this machine, with one open.</summary>
public sealed partial class SessionsViewModel : ObservableObject
{
    private readonly SessionStore _store;
    private readonly AccountViewModel _account;
    /// <summary>
    /// Read through a delegate so each check sees the current settings rather than a copy taken at
    /// construction.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly Func<ItemCatalog> _catalog; // resolves newly-added catalog entries while the app runs
    /// <summary>
    /// Works as a one-shot: its Tick handler stops it before syncing, and while it is enabled
    /// UpdateSyncStatus keeps the retry message showing.
    /// </summary>
    private readonly Timer _retryTimer;
    private static readonly TimeSpan OfflineRetry = TimeSpan.FromMinutes(5);
    /// <summary>
    /// True while Refresh refills Items, so the summary update run for each added item skips
    /// rebuilding stats; Refresh rebuilds them once afterwards.
    /// </summary>
    private bool _loading;

    // Without an account, keep only the latest few sessions on this machine.
    public const int WithoutAccountKept = 3;

    /// <summary>
    /// OnSessionFinished inserts at index 0, and Latest reads index 0.
    /// </summary>
    public ObservableCollection<SessionItemViewModel> Items { get; } = [];

    /// <summary>The session being tracked right now, if any — never written over or forgotten behind its back.</summary>
    public Guid? ActiveSessionId { get; set; }

    /// <summary>
    /// A new selection re-evaluates whether Delete can run and raises HasSelection.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeleteCommand)),
     NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial SessionItemViewModel? Selected { get; set; }

    public bool HasSelection => Selected is not null;

    [ObservableProperty] public partial string? SyncStatus { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SyncNowCommand))] public partial bool IsSyncing { get; set; }

    /// <summary>
    /// The collection does not raise this itself, so Refresh, OnSessionFinished and Delete raise it
    /// by hand after changing Items.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;

    /// <summary>The session at the top of the list, for the Overview "latest run" readout.</summary>
    public SessionItemViewModel? Latest => Items.FirstOrDefault();

    /// <summary>
    /// These readouts are set by UpdateSummary; the initial values show until the list first
    /// changes.
    /// </summary>
    [ObservableProperty] public partial string WeekGained { get; private set; } = "–";
    [ObservableProperty] public partial string WeekMainName { get; private set; } = "XP";
    [ObservableProperty] public partial string WeekTime { get; private set; } = "0m";
    [ObservableProperty] public partial string WeekSessions { get; private set; } = "";
    [ObservableProperty] public partial int WeekExotics { get; private set; }
    [ObservableProperty] public partial string WeekExoticsText { get; private set; } = "";

    /// <summary>Recomputes the readout for the sessions started in the last seven days.</summary>
    private void UpdateSummary()
    {
        // The seven-day window is measured from the moment of the call, so it only moves when the
        // list changes again.
        var weekSessions = Items.Where(i => i.Session.StartedAt >= DateTimeOffset.Now.AddDays(-7)).ToArray();
        // Missing and non-positive gains are dropped: gains of 1200, null and -50 sum to 1200.
        var gained = weekSessions.Select(i => i.Recap.Gained ?? 0).Where(g => g > 0).Sum();
        var time = TimeSpan.FromTicks(weekSessions.Sum(i => i.Session.Duration.Ticks));
        // The first non-empty MainName in list order labels the gain, falling back to "XP".
        WeekMainName = weekSessions.Select(i => i.MainName).FirstOrDefault(n => n.Length > 0) ?? "XP";
        WeekGained = gained > 0 ? "+" + Format.Compact(gained) : "–";
        WeekTime = Format.Span(time);
        WeekSessions = weekSessions.Length == 1 ? "1 session" : $"{weekSessions.Length} sessions";
        WeekExotics = weekSessions.Sum(i => i.Recap.Exotics);
        // Three hours over four exotics gives "1 every " plus the span of 45 minutes; the division
        // only happens when the count is above zero.
        WeekExoticsText = WeekExotics > 0 ? "1 every " + Format.Span(time / WeekExotics) : "none yet";
        OnPropertyChanged(nameof(Latest));
        if (!_loading) UpdateStats();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEach))] public partial bool ShowAll { get; set; }
    /// <summary>
    /// The inverse of ShowAll for a two-way toggle; setting either one flips the same field.
    /// </summary>
    public bool ShowEach { get => !ShowAll; set => ShowAll = !value; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWeek), nameof(IsMonth), nameof(IsAllTime))]
    public partial StatsPeriod Period { get; set; } = StatsPeriod.Month;

    /// <summary>
    /// The setters ignore false, so when a radio option is unchecked it does not change Period;
    /// only the option being checked sets it.
    /// </summary>
    public bool IsWeek { get => Period == StatsPeriod.Week; set { if (value) Period = StatsPeriod.Week; } }
    public bool IsMonth { get => Period == StatsPeriod.Month; set { if (value) Period = StatsPeriod.Month; } }
    public bool IsAllTime { get => Period == StatsPeriod.All; set { if (value) Period = StatsPeriod.All; } }

    partial void OnShowAllChanged(bool value) => UpdateStats();

    partial void OnPeriodChanged(StatsPeriod value) => UpdateStats();

    [ObservableProperty] public partial SessionStatsViewModel? Stats { get; private set; }

    private void UpdateStats()
    {
        // Stats are only built while the all-sessions view is shown; turning ShowAll on rebuilds
        // them through OnShowAllChanged.
        if (!ShowAll) return;
        // Week looks back 7 days and Month 30; All has no lower bound.
        DateTimeOffset? since = Period switch
        {
            StatsPeriod.Week => DateTimeOffset.Now.AddDays(-7),
            StatsPeriod.Month => DateTimeOffset.Now.AddDays(-30),
            _ => null,
        };
        var sessions = Items.Select(i => i.Session)
            .Where(s => since is null || s.StartedAt >= since);
        // The previous drop filter is carried into the new stats so changing the period keeps it.
        Stats = new SessionStatsViewModel(SessionStats.From(sessions, _catalog()), Period, Stats?.DropFilter);
    }

    [RelayCommand]
    private void OpenSession(Guid id)
    {
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item is null) return;
        Selected = item;
        // Leaves the all-sessions view so the opened session is shown on its own.
        ShowAll = false;
    }

    public SessionsViewModel(SessionStore store, AccountViewModel account, Func<AppSettings> settings, Func<ItemCatalog> catalog)
    {
        _store = store;
        _account = account;
        _settings = settings;
        _catalog = catalog; // newly-added catalog entries resolve while the app runs
        // Fires on every change, including each Add during Refresh.
        Items.CollectionChanged += (_, _) => { UpdateSummary(); };
        _retryTimer = new Timer();
        // Stopping first makes each RetryIn produce a single retry.
        _retryTimer.Tick += async (_, _) => { _retryTimer.Stop(); await SyncPendingAsync();};
        account.PropertyChanged += OnAccountChanged;
    }

    /// <summary>
    /// Only the signed-out state limits storage; connecting or a failed attempt does not.
    /// </summary>
    private bool IsLimited => _account.IsSignedOut;

    [RelayCommand]
    public void Refresh()
    {
        // Captured before the list is cleared so the same session can be reselected by id.
        var selectedId = Selected?.Id;
        var syncEnabled = SyncEnabled;
        var sessions = IsLimited
            ? _store.PruneWithoutAccount(WithoutAccountKept, ActiveSessionId)
            : _store.LoadAll().Where(s => s.Id != ActiveSessionId).ToArray();
        // Set inside try/finally so a failure while adding items cannot leave stats updates
        // switched off.
        _loading = true;
        try
        {
            Items.Clear();
            foreach (var session in sessions) Items.Add(new(session, syncEnabled, _catalog()));
        }
        finally { _loading = false; }
        UpdateStats();
        // Falls back to the first item, or null when the list is empty.
        Selected = Items.FirstOrDefault(i => i.Id == selectedId) ?? Items.FirstOrDefault();
        OnPropertyChanged(nameof(IsEmpty));
        UpdateSyncStatus();
    }

    /// <summary>
    /// Adds a finished session, optionally replacing the one that was saved while it ran. If an account
    /// exists, newer stored sessions wait in line — upload order matters on the other end — and this one goes now.
    /// </summary>
    public SessionItemViewModel OnSessionFinished(TrackingSession session)
    {
        var item = new SessionItemViewModel(session, SyncEnabled, _catalog());
        // The copy saved while the session ran shares its id; removing it keeps the session from
        // being listed twice.
        if (Items.FirstOrDefault(i => i.Id == session.Id) is { } replaced) Items.Remove(replaced);
        Items.Insert(0, item);
        Selected = item;
        if (IsLimited)
        {
            _store.PruneWithoutAccount(WithoutAccountKept, ActiveSessionId);
            while (Items.Count > WithoutAccountKept) Items.RemoveAt(Items.Count - 1);
        }
        OnPropertyChanged(nameof(IsEmpty));
        // Not awaited, so the caller gets the new item at once; the IsSyncing check keeps runs
        // from overlapping.
        _ = SyncPendingAsync();
        return item;
    }

    /// <summary>Uploads every saved session that hasn't reached ixvizo.gg yet, oldest first. Re-entrant calls no-op.</summary>
    public async Task SyncPendingAsync(bool includeFailed = false)
    {
        // Nothing to do while another run is under way, sync is off, or there is no token, but the
        // status text is still refreshed.
        if (IsSyncing || !SyncEnabled || _account.Token is null) { UpdateSyncStatus(); return; }
        IsSyncing = true;
        // Cancels a pending retry so it cannot fire during this run.
        _retryTimer.Stop();
        try
        {
            // Read from the store rather than Items; the active session is skipped, and refused
            // sessions only take part when includeFailed is set.
            var pending = _store.LoadAll()
                .Where(s => s.SyncedAt is null && s.Id != ActiveSessionId && (includeFailed || s.SyncError is null))
                .OrderBy(s => s.StartedAt)
                .ToArray();
            foreach (var session in pending)
            {
                // The token is checked again before each upload.
                if (_account.Token is not { } token) return; // signed out mid-flight
                // For the second of five pending sessions this reads "Uploading 2 of 5…".
                SyncStatus = $"Uploading {Array.IndexOf(pending, session) + 1} of {pending.Length}…";
                try
                {
                    await _account.SessionApi.UploadAsync(session, token);
                    Save(session with { SyncedAt = DateTimeOffset.Now, SyncError = null });
                    AppLog.Info($"Session {session.Id} uploaded ({session.Events.Count} events)");
                }
                catch (SessionUploadException e) when (e.IsUnauthorized)
                {
                    AppLog.Warn("Session upload: sign-in rejected");
                    _account.OnTokenRejected(token);
                    return;
                }
                catch (SessionUploadException e) when (e.Retryable)
                {
                    // Rate-limited or a server hiccup: keep the session and try again shortly.
                    AppLog.Warn("Session upload failed, retrying later: " + e.Message);
                    // Uses the server's delay when given, otherwise five minutes; stopping here
                    // keeps later sessions behind this one so upload order holds.
                    RetryIn(e.RetryAfter ?? OfflineRetry);
                    return;
                }
                catch (SessionUploadException e)
                {
                    // The site refused this session itself; it is only retried by an explicit sync.
                    AppLog.Warn($"Session {session.Id} refused by the site: {e.Error} {e.Detail}");
                    // The error is recorded and the loop moves on to the next session.
                    Save(session with { SyncError = e.Message });
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
                {
                    AppLog.Warn("Session upload failed, retrying later: " + e.Message);
                    RetryIn(OfflineRetry);
                    return;
                }
            }
        }
        finally
        {
            // Runs on every exit, including the early returns, which re-enables Sync now;
            // UpdateSyncStatus leaves the retry message alone while the timer runs.
            IsSyncing = false;
            UpdateSyncStatus();
        }
    }

    /// <summary>
    /// A manual sync also retries refused sessions and is disabled while a run is under way.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSyncNow))]
    private Task SyncNowAsync() => SyncPendingAsync(includeFailed: true);

    private bool CanSyncNow() => !IsSyncing;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void Delete()
    {
        var item = Selected;
        if (item is null) return;
        _store.Delete(item.Session);
        var index = Items.IndexOf(item);
        Items.Remove(item);
        // Keeps the same position, or the new last item when the last one was deleted: with three
        // items, deleting index 2 selects Min(2, 1) = 1.
        Selected = Items.Count == 0 ? null : Items[Math.Min(index, Items.Count - 1)];
        OnPropertyChanged(nameof(IsEmpty));
        UpdateSyncStatus();
    }

    [RelayCommand]
    private void OpenOnWebsite()
    {
        var item = Selected;
        // Only synced sessions are opened on the site.
        if (item is not { IsSynced: true }) return;
        var uri = new Uri(_account.Site, $"dashboard/companion/{item.Id:D}");
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // Creating the directory first lets the shell open it even before any session has been
        // saved.
        Directory.CreateDirectory(_store.Directory);
        Process.Start(new ProcessStartInfo(_store.Directory) { UseShellExecute = true });
    }

    /// <summary>
    /// Uploads need both the setting and an account.
    /// </summary>
    private bool SyncEnabled => _settings().SyncSessions && _account.HasAccount;

    private void Save(TrackingSession session)
    {
        _store.Save(session);
        // Sessions not in the list are only written to the store.
        Items.FirstOrDefault(i => i.Id == session.Id)?.Update(session, SyncEnabled);
    }

    /// <summary>Selects a session without leaving this page — the Overview "latest run" readout does this.</summary>
    public void Select(SessionItemViewModel item)
    {
        // Items no longer in the list, such as ones dropped by a refresh, are ignored.
        if (item is not null && Items.Contains(item)) Selected = item;
    }

    private void RetryIn(TimeSpan delay)
    {
        // Delays are floored at five seconds, so a 2-second RetryAfter waits 5; the message rounds
        // minutes up, so 90 seconds shows "2 min".
        _retryTimer.Interval = delay < TimeSpan.FromSeconds(5) ? TimeSpan.FromSeconds(5) : delay;
        _retryTimer.Start();
        SyncStatus = $"Couldn't reach {_account.SiteName}; trying again in {Math.Ceiling(_retryTimer.Interval.TotalMinutes):0} min.";
    }

    private void UpdateSyncStatus()
    {
        // Leaves upload progress and the retry message in place.
        if (IsSyncing || _retryTimer.IsEnabled) return;
        var pending = Items.Count(i => i.Session.SyncedAt is null);
        var refused = Items.Count(i => i.Session.SyncError is not null && i.Session.SyncedAt is null);
        // Checked in order: no account, sync off, refused, pending, all saved; an empty list with
        // sync on clears the text.
        SyncStatus = !_account.HasAccount
            ? $"Without an account, only your last {WithoutAccountKept} sessions are kept. Sign in (Settings) to save them all to {_account.SiteName}."
            : !_settings().SyncSessions
                ? "Uploading to ixvizo.gg is off (Settings)."
                : refused > 0
                    ? refused == 1 ? "1 session couldn't be uploaded." : $"{refused} sessions couldn't be uploaded."
                    : pending > 0
                        ? pending == 1 ? "1 session waiting to upload." : $"{pending} sessions waiting to upload."
                        : Items.Count > 0 ? "All sessions are saved to " + _account.SiteName + "." : null;
    }

    private async void OnAccountChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State changes matter here.
        if (e.PropertyName != nameof(AccountViewModel.State)) return;
        if (_account.IsSignedIn || _account.IsSignedOut)
        {
            // Either direction changes the rules: keep or release the latest few sessions and set their sync badge.
            Refresh();
        }
        else // connecting, or an attempt that failed — nothing settled, so just update the badges
        {
            // Recomputes each badge against the current sync setting without reloading.
            foreach (var item in Items) item.Update(item.Session, SyncEnabled);
        }
        // Signing in uploads the backlog; otherwise only the status text is updated.
        if (_account.IsSignedIn) await SyncPendingAsync();
        else UpdateSyncStatus();
    }
}
