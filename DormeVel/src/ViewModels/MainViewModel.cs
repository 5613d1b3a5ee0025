/*
 * Runs the main window's state: it starts and stops screen-capture tracking, turns capture events
 * into live readings, feed entries and recorded sessions, and watches for the game window and for
 * app updates on dispatcher timers. Capture callbacks arrive off the UI thread, so recording
 * happens straight away and UI changes are posted through the dispatcher. A session runs Start,
 * then frames recorded by the SessionRecorder, then Tick snapshots and autosaves, then StopAsync
 * and FinishSession. FinishSession saves the session and shows a recap, or suspends it for an
 * update so a later launch or a failed restart can carry it on. Initialize must follow
 * construction: it loads regions, sets the flag game checks wait for, and starts the timers.
 * Settings changes go through ApplySettings, which saves first and then notifies pages and
 * modules.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using DormeVel.Core.Capture;
using DormeVel.Core.Events;
using DormeVel.Core.Imaging;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Account;
using DormeVel.Core.Modules;
using DormeVel.Core.Regions;
using DormeVel.Core.Sessions;
using DormeVel.Core.Tracking;
using DormeVel.Services;

namespace DormeVel.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Tick saves a snapshot at most once per this interval while tracking, and only when the
    /// session has data.
    /// </summary>
    private static readonly TimeSpan AutosaveInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// How long the game window must stay missing, while tracking follows the game, before Tick
    /// ends the session; shorter gaps count as reloads.
    /// </summary>
    private static readonly TimeSpan GameClosedGrace = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Period of _gameTimer; each tick runs CheckGameAsync, which returns at once while tracking
    /// runs.
    /// </summary>
    private static readonly TimeSpan GameCheckInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Period of automatic update checks; a simulated update service uses 15 seconds instead.
    /// </summary>
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Minimum gap for checks started through CheckForUpdateSoon (window shown again, resume from
    /// sleep, session finished); the timer and the command ignore it.
    /// </summary>
    private static readonly TimeSpan UpdateCheckSpacing = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A suspended session whose EndedAt is older than this is finished instead of carried on, both
    /// when looked up at launch and in TakeResumable.
    /// </summary>
    private static readonly TimeSpan ResumeWithin = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The UI thread's dispatcher; capture and account events are marshalled through it before
    /// touching bound properties.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly CapturePipeline _capture = new();
    /// <summary>
    /// Holds saved and suspended sessions on disk; shared with SessionsViewModel.
    /// </summary>
    private readonly SessionStore _sessionStore = new(AppPaths.SessionsDirectory);
    /// <summary>
    /// One-second timer driving Tick; started in Start and stopped in StopSessionAsync.
    /// </summary>
    private readonly DispatcherTimer _clock;
    private readonly UpdateService _updates;
    private readonly DispatcherTimer _updateTimer;
    private readonly DispatcherTimer _gameTimer;
    /// <summary>
    /// The catalog is built by LoadCatalog on the first read of Catalog, not at construction.
    /// </summary>
    private readonly Lazy<ItemCatalog> _catalog = new(LoadCatalog);
    /// <summary>
    /// MinValue lets the first CheckForUpdateSoon pass the spacing test.
    /// </summary>
    private DateTime _lastUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// Set once the updater has taken the update, so OnExiting does not apply it a second time.
    /// </summary>
    private bool _updateHandedOver;
    /// <summary>
    /// The stop in progress, shared so overlapping StopAsync calls await the same work instead of
    /// finishing the session twice.
    /// </summary>
    private Task? _stopping;
    /// <summary>
    /// Last processed frame, set on the UI thread; backs LatestFrame and SaveSnapshot.
    /// </summary>
    private FrameReadEventArgs? _lastFrame;
    /// <summary>
    /// Records readings and events of the current session; null between sessions, which makes
    /// RecordEvents, Tick and FinishSession do nothing.
    /// </summary>
    private SessionRecorder? _recorder;
    private DiagnosticTrace? _trace;
    private TrackingMetrics? _metrics;
    private DateTimeOffset _lastAutosave;
    /// <summary>
    /// A start was asked for but was not yet possible; TryStartWhenReady retries it when the
    /// account state changes.
    /// </summary>
    private bool _startWhenReady;
    /// <summary>
    /// False until Initialize has loaded regions; CheckGameAsync returns early while false, so a
    /// game already open cannot start tracking with no profile.
    /// </summary>
    private bool _initialized;
    /// <summary>True once this run's session has saved the fact someone was signed in.</summary>
    private bool _sessionSignedIn;
    /// <summary>True while tracking stops so an update can install: the session is paused rather than finished.</summary>
    private bool _suspending;
    /// <summary>A session paused for an update, waiting to be carried on.</summary>
    private TrackingSession? _resumable;
    /// <summary>
    /// Stops CheckGameAsync from overlapping when the timer and direct calls coincide.
    /// </summary>
    private bool _checkingGame;
    /// <summary>
    /// Game presence at the last check; null before the first one, so a game already open at launch
    /// counts as just opened.
    /// </summary>
    private bool? _gameWasRunning;
    /// <summary>
    /// Set once capture reports Capturing in this session, so Tick only ends a session for a game
    /// that was seen and then lost.
    /// </summary>
    private bool _gameSeen;
    /// <summary>
    /// When the game window was first lost during this session; cleared when capture reports
    /// Capturing again.
    /// </summary>
    private DateTimeOffset? _gameGoneSince;
    private bool _isWindowShown = true;

    /// <summary>
    /// Wires module flags, child view models, capture events and timers but starts nothing; the
    /// timers are stopped right after creation and Initialize starts them.
    /// </summary>
    public MainViewModel(Dispatcher dispatcher, AppSettings settings, UpdateService updates, AccountViewModel account)
    {
        _dispatcher = dispatcher;
        Settings = settings;
        var currentVersion = updates.CurrentVersion;
        // For example a current version of 2.3.0 shows "v2.3.0"; a null version shows "dev build"
        // here and "dev" in AppVersion.
        Version = currentVersion is not null ? "v" + currentVersion : "dev build";
        AppVersion = updates.CurrentVersion ?? "dev";
        Account = account;
        // Modules reads settings through a delegate, so it sees the record ApplySettings puts in
        // place rather than this constructor's copy.
        Modules = new ModuleHost(dispatcher, account.Flags, () => Settings);
        IsTrackingOn = Modules.IsOn(AppModules.Tracking);
        IsBuildOn = Modules.IsOn(AppModules.Build);
        IsVendorOn = Modules.IsOn(AppModules.Vendor);
        IsRollsOn = Modules.IsOn(AppModules.Rolls);
        // Feed and Sessions get the catalog through delegates, so it loads only when one of them
        // first needs it.
        Feed = new LiveFeedViewModel(() => Catalog);
        Sessions = new SessionsViewModel(_sessionStore, account, () => Settings, () => Catalog);
        // A session suspended for an update within ResumeWithin is picked up here and shown as
        // active; Initialize then asks for it to be started.
        _resumable = _sessionStore.FindSuspended(DateTimeOffset.Now, ResumeWithin);
        Sessions.ActiveSessionId = _resumable?.Id;
        RegionEditor = new RegionEditorViewModel(this);
        Overlay = new OverlayViewModel(this, dispatcher);
        SettingsPage = new SettingsViewModel(this);
        Features = new FeaturesViewModel(this);
        Build = new BuildViewModel(this);
        Vendor = new VendorViewModel(this);
        Rolls = new RollsViewModel(this);
        Feedback = new FeedbackViewModel(account, Version, Toast);
        NavEntries =
        [
            new NavEntry(AppPage.Home, "Home", "IconHome"),
            new NavEntry(AppPage.Sessions, "Sessions", "IconSessions"),
            new NavEntry(AppPage.Build, "Build", "IconBuild"),
            new NavEntry(AppPage.Vendor, "Vendor", "IconVendor"),
            new NavEntry(AppPage.Rolls, "Rolls", "IconRolls"),
        ];
        BottomNavEntries = [new NavEntry(AppPage.Settings, "Settings", "IconSettings")];
        UpdateNav();

        // Region auto-location stays on unless this flag is taken back; the Changed handler
        // reapplies the flag on the UI thread whenever flags change.
        _capture.AutoLocate = !account.Flags.IsTakenBack("desktop-auto-locate-regions");
        account.Flags.Changed += (_, _) =>
            _dispatcher.InvokeAsync(() => _capture.AutoLocate = !Account.Flags.IsTakenBack("desktop-auto-locate-regions"));
        // Capture raises status changes off the UI thread, so SetStatus runs through the
        // dispatcher.
        _capture.StatusChanged += (_, e) => _dispatcher.InvokeAsync(() => SetStatus(e.State, e.Message));
        _capture.FrameProcessed += OnFrameProcessed;
        _capture.AgentNameFound += OnAgentNameFound;
        // Capture notes reach the diagnostic trace only while one is open; otherwise they are
        // dropped.
        _capture.Noted += (_, line) => _trace?.Note(line, DateTimeOffset.Now);
        Modules.Changed += OnModulesChanged;

        // A DispatcherTimer built with a callback starts at once, so each timer here is stopped
        // straight after creation and started later when needed.
        _clock = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Tick(), dispatcher);
        _clock.Stop();
        _gameTimer = new DispatcherTimer(GameCheckInterval, DispatcherPriority.Background, async (_, _) => await CheckGameAsync(), dispatcher);
        _gameTimer.Stop();

        account.PropertyChanged += OnAccountChanged;
        // Carries over whether the sign-in question was answered in an earlier run; a later
        // sign-in saves it through RememberSignInAnswered.
        account.SignInAnswered = settings.SignInAnswered;
        account.SignedIn += (_, _) => RememberSignInAnswered();

        _updates = updates;
        _updateTimer = new DispatcherTimer(
            updates.IsSimulated ? TimeSpan.FromSeconds(15) : UpdateCheckInterval,
            DispatcherPriority.Background,
            async (_, _) => await CheckForUpdateAsync(),
            dispatcher);
        _updateTimer.Stop();

        // Coming back from sleep is a good moment to look for an update, once the network is back.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            // Only a resume from sleep counts; after the 20-second wait CheckForUpdateSoon still
            // applies its enabled and spacing tests.
            if (e.Mode == PowerModes.Resume)
            {
                dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(20));
                    CheckForUpdateSoon();
                });
            }
        };
    }

    /// <summary>Whether the main window is on screen; showing it again prompts an update check.</summary>
    public bool IsWindowShown
    {
        get => _isWindowShown;
        set
        {
            // Only a hidden-to-shown change triggers a check; setting true while already shown
            // does nothing more.
            var reappeared = value && !_isWindowShown;
            _isWindowShown = value;
            if (reappeared)
            {
                CheckForUpdateSoon();
            }
        }
    }

    [ObservableProperty]
    public partial string? UpdateStatus { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    public partial bool IsCheckingForUpdate { get; private set; }

    public event EventHandler? UpdateReady;

    public ModuleHost Modules { get; }
    public AccountViewModel Account { get; }

    /// <summary>
    /// The manual check skips UpdateCheckSpacing but is disabled while a check runs or updates are
    /// off.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private Task CheckForUpdatesAsync() => CheckForUpdateAsync();

    private bool CanCheckForUpdates() => _updates.IsEnabled && !IsCheckingForUpdate;

    private void CheckForUpdateSoon()
    {
        // For example, last check at 10:00:30 and the window shown at 10:01:10: 40 seconds is
        // under the one-minute spacing, so nothing starts.
        if (_updates.IsEnabled && DateTime.UtcNow - _lastUpdateCheck >= UpdateCheckSpacing)
        {
            _ = CheckForUpdateAsync();
        }
    }

    private async Task CheckForUpdateAsync()
    {
        // A check already in flight wins; the timer, CheckForUpdateSoon, SwitchUpdateChannel and
        // the command all come through here.
        if (IsCheckingForUpdate)
        {
            return;
        }

        IsCheckingForUpdate = true;
        UpdateStatus = "Checking for updates…";
        _lastUpdateCheck = DateTime.UtcNow;
        // Restarting the timer pushes the next automatic check a full interval past this one, so a
        // manual or early check is not closely followed by a timer check.
        _updateTimer.Stop();
        _updateTimer.Start();
        // The channel is captured before awaiting, so a switch made during the download can be
        // detected afterwards.
        var channel = _updates.Channel;
        try
        {
            // The version already waiting is passed along as ready; the downloading callback sets
            // the status through the dispatcher so the bound text changes on the UI thread.
            var update = await _updates.DownloadInBackgroundAsync(
                ready: ReadyUpdate?.Version,
                downloading: found => _dispatcher.InvokeAsync(() =>
                    UpdateStatus = $"Downloading {found.Version}…"));
            // A result from the old channel is dropped without touching ReadyUpdate.
            if (_updates.Channel != channel)
            {
                return; // The channel moved while we checked; the next check will catch up.
            }

            // A null result leaves an earlier ReadyUpdate in place, so the status line below still
            // reports it.
            if (update is not null)
            {
                AppLog.Info($"Update {update.Version} downloaded; installs on restart or quit");
                ReadyUpdate = update;
                // UpdateReady is raised only when a new update was downloaded, not for one already
                // waiting.
                UpdateReady?.Invoke(this, EventArgs.Empty);
            }

            var time = DateTime.Now.ToString("HH:mm");
            // For example, a ready 2.4.0 checked at 14:05 reads "2.4.0 is ready: restart to
            // update, or it installs when you quit · checked 14:05".
            UpdateStatus = ReadyUpdate is { } pending
                ? $"{pending.Version} is ready: restart to update, or it installs when you quit · checked {time}"
                : $"Up to date · checked {time}";
        }
        catch (Exception exception)
        {
            // Any failure only changes the status text; the timer restarted above tries again
            // after the interval.
            AppLog.Warn("Background update check failed", exception);
            UpdateStatus = $"Couldn't reach the update server · {DateTime.Now:HH:mm}. The app tries again in a few minutes.";
        }
        finally
        {
            // Cleared whichever way the check ended, which also re-enables the command.
            IsCheckingForUpdate = false;
        }
    }

    /// <summary>
    /// Applies Settings.UpdateChannel to the service; ApplySettings calls this after replacing
    /// Settings, so the new channel is read.
    /// </summary>
    private void SwitchUpdateChannel()
    {
        var previous = _updates.Channel;
        _updates.UseChannel(Settings.UpdateChannel);
        // If the service's channel did not change, the ready update and status are kept as they
        // are.
        if (_updates.Channel == previous)
        {
            return;
        }

        AppLog.Info($"Updates from the {_updates.Channel} channel");
        // An update waiting on the old channel would install on restart: dropping the prompt stops it
        // from being a surprise.
        ReadyUpdate = null;
        UpdateStatus = null;
        if (_updates.IsEnabled)
        {
            _ = CheckForUpdateAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(HasReadyUpdate))]
    private Task RestartToUpdateAsync() => RestartToUpdateAsync(false);

    /// <summary>
    /// Restart now, updated. A running session is paused first so it can carry on after the restart.
    /// </summary>
    public async Task RestartToUpdateAsync(bool inTray)
    {
        // ReadyUpdate is read once up front, since awaiting the stop below could let it change.
        var update = ReadyUpdate;
        if (update is null)
        {
            return;
        }

        // _suspending tells FinishSession, reached through StopAsync, to suspend the session to
        // disk instead of finishing it; the finally clears the flag even if stopping throws.
        if (IsRunning)
        {
            _suspending = true;
            try
            {
                await StopAsync();
            }
            finally
            {
                _suspending = false;
            }
        }

        AppLog.Info($"Restarting to install {update.Version}");
        try
        {
            // A false return or an exception means the updater did not take over, so the paused
            // session carries on here and the app keeps running.
            if (!_updates.ApplyAndRestart(update, inTray ? ["--background"] : null))
            {
                CarryOnHere();
                return;
            }
        }
        catch (Exception exception)
        {
            AppLog.Error("Starting the update failed", exception);
            CarryOnHere();
            return;
        }

        // Marked before Shutdown so OnExiting, reached on the way out, finds nothing left to
        // apply.
        _updateHandedOver = true;
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// The update couldn't be handed over, so the app carries on with the session it paused.
    /// </summary>
    private void CarryOnHere()
    {
        // Nothing was suspended (no session ran, or it had no data), so there is nothing to carry
        // on.
        if (_resumable is null)
        {
            return;
        }

        // The suspended copy on disk is removed, and Start then takes _resumable through
        // TakeResumable and resumes it with its earlier events.
        _sessionStore.ClearSuspended();
        // When tracking cannot start now, _resumable stays set and a later Start picks it up.
        if (CanStart())
        {
            Start();
        }
    }

    /// <summary>
    /// When the app exits, an update already downloaded installs.
    /// </summary>
    public void OnExiting()
    {
        var update = ReadyUpdate;
        if (update is null || _updateHandedOver)
        {
            return;
        }

        // Set before applying, so a second exit path returns early even if ApplyOnExit throws.
        _updateHandedOver = true; // Another exit path has nothing left to hand over.
        try
        {
            _updates.ApplyOnExit(update);
            AppLog.Info($"Installing {update.Version} after exit");
        }
        catch (Exception exception)
        {
            AppLog.Warn("Installing the update on exit failed", exception);
        }
    }

    /// <summary>
    /// Raised whenever settings are applied.
    /// </summary>
    public event EventHandler? SettingsChanged;

    /// <summary>Something worth mentioning that the app would otherwise say into nothing.</summary>
    public event EventHandler<string>? ToastRequested;

    /// <summary>Raised when tracking starts or stops along with the game: a title and a message.</summary>
    public event EventHandler<(string Title, string Message)>? TrackedWithGame;

    /// <summary>
    /// Saves the stream overlay's look. A failed save is logged and the look still applies for this run.
    /// </summary>
    public void SaveStreamOverlayLook(StreamOverlayLook look)
    {
        // Settings is a record; with makes a copy carrying only the new look.
        var settings = Settings with
        {
            StreamOverlayLook = look,
        };
        try
        {
            settings.Save(AppPaths.SettingsFile);
        }
        catch (IOException exception)
        {
            AppLog.Warn("Couldn't save the stream overlay's look", exception);
        }

        // The look is applied even when the save threw IOException; other exceptions propagate and
        // leave Settings unchanged.
        Settings = settings;
        OnPropertyChanged(nameof(Settings));
    }

    public void Toast(string message) => ToastRequested?.Invoke(this, message);

    /// <summary>
    /// Saves settings, applies them, refreshes anything that reads them, and tells every page.
    /// </summary>
    public void ApplySettings(AppSettings settings)
    {
        // Saved first: if Save throws, Settings is untouched and nobody is notified, which is why
        // callers catch IOException to restore their own UI.
        settings.Save(AppPaths.SettingsFile);
        // Both tests compare against the old Settings, so they must run before it is replaced.
        var switchChannel = settings.UpdateChannel != Settings.UpdateChannel;
        // Only a false-to-true change of TrackWithGame counts; it starts tracking now if the game
        // is already open, because CheckGameAsync reacts only to the game opening.
        var startWithGame = settings.TrackWithGame && !Settings.TrackWithGame;
        Settings = settings;
        // SwitchUpdateChannel reads the new Settings, so it runs after the assignment.
        if (switchChannel)
        {
            SwitchUpdateChannel();
        }

        // These computed properties all read Settings and have no notification of their own, so
        // they are raised by hand.
        OnPropertyChanged(nameof(Settings));
        OnPropertyChanged(nameof(GameName));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StartShortcutKeys));
        OnPropertyChanged(nameof(TrackWithGame));
        Modules.Refresh();
        SettingsChanged?.Invoke(this, EventArgs.Empty);
        // CanStart is checked last so the start sees the settings just applied.
        if (startWithGame && IsGameRunning && CanStart())
        {
            Start();
        }
    }

    /// <summary>Saves the screen areas and reloads them.</summary>
    public void ApplyProfile(RegionProfile profile)
    {
        // The profile is written to disk and read back through ReloadRegions, so readings and
        // capture use exactly what was saved.
        profile.Save(AppPaths.RegionsFile);
        ReloadRegions();
    }

    public event EventHandler? StreamPreviewRequested;

    public void RequestStreamPreview() => StreamPreviewRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Loads the screen areas, carries on a session paused for an update, and starts watching for
    /// the game and for updates.
    /// </summary>
    public void Initialize()
    {
        // Regions load before _initialized is set, so CheckGameAsync cannot start tracking with an
        // empty profile.
        ReloadRegions();
        _initialized = true;
        // The suspended file is removed at launch whether or not one was found; the in-memory
        // _resumable carries the session from here.
        _sessionStore.ClearSuspended();
        if (_resumable is not null)
        {
            AppLog.Info($"Session {_resumable.Id} was paused for an update: carrying on with it");
            // If tracking cannot start yet, the wish is kept and retried when the account state
            // changes.
            StartWhenReady();
        }

        Sessions.Refresh();
        _gameTimer.Start();
        // Looks for the game once now instead of waiting for the first three-second tick.
        _ = CheckGameAsync();
        if (!_updates.IsEnabled)
        {
            return;
        }

        // Launch counts as a check, so CheckForUpdateSoon waits the spacing and the timer's first
        // check comes a full interval later.
        _lastUpdateCheck = DateTime.UtcNow;
        _updateTimer.Start();
        if (_updates.InstallJustFailed)
        {
            // The last install failed: look again straight away rather than waiting for the timer.
            _ = CheckForUpdateAsync();
        }
    }

    /// <summary>
    /// An update downloaded and waiting to install on restart or quit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReadyUpdate))]
    [NotifyCanExecuteChangedFor(nameof(RestartToUpdateCommand))]
    public partial AvailableUpdate? ReadyUpdate { get; private set; }

    public bool HasReadyUpdate => ReadyUpdate is not null;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool IsTrackingOn { get; private set; }

    [ObservableProperty]
    public partial bool IsBuildOn { get; private set; }

    [ObservableProperty]
    public partial bool IsVendorOn { get; private set; }

    [ObservableProperty]
    public partial bool IsRollsOn { get; private set; }

    public IReadOnlyList<NavEntry> NavEntries { get; }

    public IReadOnlyList<NavEntry> BottomNavEntries { get; }

    public LiveFeedViewModel Feed { get; }

    /// <summary>
    /// The first read runs LoadCatalog, on whichever thread reads it; Lazy's default mode lets it
    /// run only once.
    /// </summary>
    public ItemCatalog Catalog => _catalog.Value;

    /// <summary>
    /// True when the profile has any Feed region; set in ReloadRegions.
    /// </summary>
    [ObservableProperty]
    private bool hasFeeds;

    public SessionsViewModel Sessions { get; }

    public RegionEditorViewModel RegionEditor { get; }

    public SettingsViewModel SettingsPage { get; }

    public FeaturesViewModel Features { get; }

    public BuildViewModel Build { get; }

    public VendorViewModel Vendor { get; }

    public RollsViewModel Rolls { get; }

    public FeedbackViewModel Feedback { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GainedLabel), nameof(RateLabel))]
    public partial RegionReadingViewModel? MainReading { get; private set; }

    /// <summary>
    /// For example, a main reading named "Xp" gives "XP GAINED"; with no main reading it is just
    /// "GAINED".
    /// </summary>
    public string GainedLabel => MainReading is { } main ? main.Name.ToUpperInvariant() + " GAINED" : "GAINED";

    public string RateLabel => MainReading is { } main ? main.Name.ToUpperInvariant() + " PER HOUR" : "PER HOUR";

    /// <summary>
    /// Samples of the main reading for the live chart; Tick replaces the list rather than changing
    /// it, so each new list raises a change.
    /// </summary>
    public IReadOnlyList<SessionSample> LiveSamples
    {
        get;
        private set
        {
            if (SetProperty(ref field, value))
            {
                OnPropertyChanged(nameof(HasLiveChart));
            }
        }
    } = [];

    /// <summary>
    /// A chart line needs at least two points.
    /// </summary>
    public bool HasLiveChart => LiveSamples.Count >= 2;

    /// <summary>
    /// Starts at 1 and Tick keeps it at 1 or more, so it is never zero.
    /// </summary>
    public double LiveDurationSeconds
    {
        get;
        private set => SetProperty(ref field, value);
    } = 1;

    [ObservableProperty]
    public partial DateTimeOffset LiveStartedAt { get; private set; }

    /// <summary>Tracking can start when it's switched on and not already running.</summary>
    private bool CanStart() => !IsRunning && IsTrackingOn;

    public void StartWhenReady()
    {
        // The wish is remembered so OnAccountChanged can retry it after a sign-in.
        _startWhenReady = true;
        TryStartWhenReady();
    }

    private void TryStartWhenReady()
    {
        if (_startWhenReady && CanStart())
        {
            // Cleared before Start, so a start that fails with a capture problem is not retried
            // automatically.
            _startWhenReady = false;
            Start();
        }
    }

    private void OnAccountChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AccountViewModel.State))
        {
            return;
        }

        // Re-queries the Start button whenever the account state changes.
        StartCommand.NotifyCanExecuteChanged();
        // The sign-in may have been what a pending start was waiting on.
        if (Account.IsSignedIn)
        {
            TryStartWhenReady();
        }
    }

    [RelayCommand]
    private void ContinueWithoutAccount()
    {
        AppLog.Info("Continuing without an account");
        RememberSignInAnswered();
    }

    /// <summary>Asks again next launch until somebody has been past the question.</summary>
    private void RememberSignInAnswered()
    {
        // The in-memory flag is set even if saving fails, so the question is not asked again this
        // run.
        Account.SignInAnswered = true;
        // Already saved in settings, so nothing is written again.
        if (Settings.SignInAnswered)
        {
            return;
        }

        try
        {
            // Going through ApplySettings keeps the saved file, Settings and every page in step.
            ApplySettings(Settings with { SignInAnswered = true });
        }
        catch (IOException exception)
        {
            AppLog.Warn("Couldn't save that the sign-in was answered", exception);
        }
    }

    /// <summary>
    /// Looks for the game's window, and starts tracking when it has just opened and tracking
    /// follows the game.
    /// </summary>
    private async Task CheckGameAsync()
    {
        // No check while tracking runs (capture reports the game's state then), while a check is
        // in flight, with tracking off, or before Initialize.
        if (_checkingGame || IsRunning || !IsTrackingOn || !_initialized)
        {
            return;
        }

        _checkingGame = true;

        try
        {
            var process = Settings.ProcessName;
            // The window search runs on the thread pool; a result of default means no window was
            // found.
            var present = await Task.Run(() => GameWindowLocator.Find(process) != default);
            // Tracking may have started while the window query ran on the thread pool.
            if (IsRunning)
            {
                return;
            }

            IsGameRunning = present;
            // Opened means present now and not present at the last check, with null counting as
            // not present; for example checks of false, false, true open on the third only.
            var opened = present && _gameWasRunning != true;
            _gameWasRunning = present;
            // Start can still fail with a capture problem, hence IsRunning is checked before
            // announcing.
            if (opened && Settings.TrackWithGame && CanStart())
            {
                AppLog.Info($"{GameName} opened: tracking with it");
                Start();
                if (IsRunning)
                {
                    TrackedWithGame?.Invoke(this, ("Tracking started", $"{GameName} opened. The session ends and is saved when you quit the game."));
                }
            }
        }
        catch (Exception exception)
        {
            AppLog.Warn("Looking for the game failed", exception);
        }
        finally
        {
            _checkingGame = false;
        }
    }

    /// <summary>
    /// Copies module on/off into the four properties, rebuilds the rail, and ends a running session
    /// whose tracking module was turned off.
    /// </summary>
    private async void OnModulesChanged(object? sender, EventArgs e)
    {
        IsTrackingOn = Modules.IsOn(AppModules.Tracking);
        IsBuildOn = Modules.IsOn(AppModules.Build);
        IsVendorOn = Modules.IsOn(AppModules.Vendor);
        IsRollsOn = Modules.IsOn(AppModules.Rolls);
        UpdateNav();
        if (!IsTrackingOn && IsRunning)
        {
            // Tracking went off mid-session, so the run ends.
            await StopAsync();
        }
    }

    /// <summary>Shows the rail entries whose features are on, and leaves a page that was switched off.</summary>
    private void UpdateNav()
    {
        foreach (var entry in NavEntries)
        {
            // Pages not listed here stay shown.
            entry.IsShown = entry.Page switch
            {
                AppPage.Home or AppPage.Sessions => IsTrackingOn,
                AppPage.Build => IsBuildOn,
                AppPage.Vendor => IsVendorOn,
                AppPage.Rolls => IsRollsOn,
                _ => true,
            };
        }

        // Pages without a rail entry in NavEntries, such as Regions, Feedback or Settings, give
        // null here.
        var current = NavEntries.FirstOrDefault(n => n.Page == Page);
        // Screen areas has no rail entry but belongs to tracking, so it is left by hand when
        // tracking goes off.
        if (current is { IsShown: false } || (Page == AppPage.Regions && !IsTrackingOn))
        {
            Page = HomePage;
        }

        // Tracking may have just come on, so the game is looked for now rather than on the next
        // tick.
        if (IsTrackingOn)
        {
            _ = CheckGameAsync();
        }
    }

    public bool UpdatesEnabled => _updates.IsEnabled;

    public string AppVersion { get; }

    /// <summary>Turns a feature on or off, saving the choice.</summary>
    public void SetModule(AppModule module, bool on, string source)
    {
        // When the module is already chosen as asked, nothing is saved, logged or tracked.
        if (Modules.IsChosen(module) == on)
        {
            return;
        }

        // Settings are saved first; if ApplySettings throws, nothing is logged or sent.
        ApplySettings(Settings.WithModule(module.Id, on));
        AppLog.Info($"Feature {module.Id} turned {(on ? "on" : "off")} ({source})");
        Account.Flags.Track("desktop feature toggled", new Dictionary<string, object>
        {
            ["feature"] = module.Id,
            ["enabled"] = on,
            ["source"] = source,
        });
    }

    /// <summary>
    /// With tracking off, home falls to the first of Build, Vendor and Rolls that is on, else
    /// Settings; for example tracking and Build off with Vendor on gives Vendor.
    /// </summary>
    public AppPage HomePage => !IsTrackingOn
        ? (IsBuildOn ? AppPage.Build
            : IsVendorOn ? AppPage.Vendor
            : IsRollsOn ? AppPage.Rolls
            : AppPage.Settings)
        : AppPage.Home;

    /// <summary>
    /// Runs after Page changes; the pages listed load or refresh their data each time they are
    /// shown.
    /// </summary>
    async partial void OnPageChanged(AppPage value)
    {
        switch (value)
        {
            case AppPage.Regions:
                await RegionEditor.OnShownAsync();
                break;
            case AppPage.Sessions:
                Sessions.Refresh();
                break;
            case AppPage.Settings:
                SettingsPage.Load();
                break;
            case AppPage.Vendor:
                await Vendor.OnShownAsync();
                break;
        }
    }

    public AppSettings Settings { get; private set; }

    public ObservableCollection<RegionReadingViewModel> Readings { get; } = [];

    public RegionProfile Profile { get; private set; } = new();

    public BgraImage? LatestFrame => _lastFrame?.Frame;

    /// <summary>
    /// One known process name, matched case-insensitively, gets a display name; any other process
    /// name is shown as it stands.
    /// </summary>
    public string GameName => string.Equals(Settings.ProcessName, "TheDivision2", StringComparison.OrdinalIgnoreCase)
        ? "The Division 2"
        : Settings.ProcessName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageTitle), nameof(HasPageTitle), nameof(RailPage))]
    private AppPage page = AppPage.Home;

    /// <summary>
    /// Drives IsChecked on the rail buttons: Screen areas lights Settings, and Help & feedback lights none.
    /// </summary>
    public AppPage? RailPage
    {
        // For example, Page Regions lights the Settings button and Feedback lights none.
        get => Page switch
        {
            AppPage.Regions => AppPage.Settings,
            AppPage.Feedback => null,
            var page => page,
        };
        set
        {
            // A null from the rail, meaning no button checked, leaves Page alone.
            if (value is { } page)
            {
                Page = page;
            }
        }
    }

    public string PageTitle => Page switch
    {
        AppPage.Regions => "Screen areas",
        AppPage.Sessions => "Sessions",
        AppPage.Build => "Build",
        AppPage.Vendor => "Vendor",
        AppPage.Rolls => "Rolls",
        AppPage.Settings => "Settings",
        AppPage.Feedback => "Help & feedback",
        _ => "",
    };

    public bool HasPageTitle => Page != default;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(StatusTone), nameof(HasProblem))]
    private TrackerState state;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(StopCommand))]
    [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(StatusTone))]
    private bool isRunning;

    [ObservableProperty]
    private string statusText = "Stopped";

    /// <summary>
    /// While running, the label follows the capture state; when stopped, an error wins, then game
    /// presence. For example stopped, no error, game open gives "In game".
    /// </summary>
    public string StatusLabel => IsRunning
        ? State switch
        {
            TrackerState.Capturing => "Tracking",
            TrackerState.WaitingForGame => "Waiting for " + GameName,
            TrackerState.Error => "Can't read the game",
            _ => "Starting…",
        }
        : State == TrackerState.Error ? "Couldn't start"
        : IsGameRunning ? "In game" : "Waiting for " + GameName;

    [ObservableProperty]
    public partial bool IsGameRunning { get; private set; }

    [ObservableProperty]
    public partial RecapViewModel? Recap { get; private set; }

    [ObservableProperty]
    public partial HomeState HomeState { get; private set; }

    /// <summary>
    /// Precedence: a live session, then an undismissed recap, then an open game, else waiting.
    /// </summary>
    private void UpdateHomeState() => HomeState = IsRunning ? HomeState.Live
        : Recap is not null ? HomeState.Recap
        : IsGameRunning ? HomeState.Ready
        : HomeState.Waiting;

    /// <summary>
    /// StatusLabel and StatusTone read IsGameRunning but carry no generated notification for it, so
    /// they are raised here.
    /// </summary>
    partial void OnIsGameRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(StatusTone));
        UpdateHomeState();
    }

    partial void OnRecapChanged(RecapViewModel? value) => UpdateHomeState();

    partial void OnIsRunningChanged(bool value) => UpdateHomeState();

    /// <summary>
    /// An error wins even when stopped; running but not yet capturing is a warning.
    /// </summary>
    public StatusTone StatusTone => State == TrackerState.Error ? StatusTone.Error
        : IsRunning
            ? (State == TrackerState.Capturing ? StatusTone.Live : StatusTone.Warning)
            : IsGameRunning
                ? StatusTone.Ok
                : StatusTone.Idle;

    public bool HasProblem => State == TrackerState.Error;

    /// <summary>Each returned separately so the card can lay keycaps out side by side.</summary>
    public IReadOnlyList<string> StartShortcutKeys => Keys(Settings.ToggleHotkey);

    /// <summary>
    /// For example "Ctrl + Shift+T" gives Ctrl, Shift and T; pieces left empty by "++" are dropped,
    /// and blank input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Keys(string hotkey) =>
        string.IsNullOrWhiteSpace(hotkey)
            ? []
            : hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public bool TrackWithGame
    {
        get => Settings.TrackWithGame;
        set
        {
            if (value == Settings.TrackWithGame)
            {
                return;
            }

            // A save that fails puts the switch back.
            try
            {
                ApplySettings(Settings with { TrackWithGame = value });
            }
            catch (IOException exception)
            {
                AppLog.Warn("Couldn't save starting with the game", exception);
                // Raising the change without changing Settings makes the bound switch read the old
                // value back.
                OnPropertyChanged(nameof(TrackWithGame));
                return;
            }

            AppLog.Info($"Track with the game turned {(value ? "on" : "off")}");
            // The settings page shows the change unless it holds unsaved edits.
            if (!SettingsPage.IsDirty)
            {
                // Reloads only without unsaved edits, so a pending edit on that page is not
                // overwritten.
                SettingsPage.Load();
            }
        }
    }

    public string Version { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSnapshotCommand))]
    private bool hasFrame;

    [ObservableProperty]
    private string? sessionText;

    [ObservableProperty]
    private string? sessionElapsed;

    public OverlayViewModel Overlay { get; }

    [ObservableProperty]
    private string? streamOverlayError;

    /// <summary>What the hotkey box says wasn't taken, if anything.</summary>
    [ObservableProperty]
    private string? buildHotkeyError;

    [ObservableProperty]
    private string? loadoutHotkeyError;

    /// <summary>Only with the shortcut chosen for loadout updates does the app listen for the key.</summary>
    public bool WantsLoadoutHotkey => IsBuildOn && Account.Features.ActiveLoadout
        && Settings.LoadoutUpdates == LoadoutUpdates.Shortcut;

    [ObservableProperty]
    private string? vendorHotkeyError;

    [ObservableProperty]
    private string? rollHotkeyError;

    [ObservableProperty]
    private string? hotkeyError;

    [RelayCommand]
    private void Navigate(AppPage page) => Page = page;

    [RelayCommand]
    private void DismissRecap() => Recap = null;

    /// <summary>Opening a finished session is done from Sessions, which owns the detail pane.</summary>
    [RelayCommand]
    private void OpenSession(SessionItemViewModel item)
    {
        // The detail pane is set before switching, so Sessions shows this one session when it
        // appears.
        Sessions.Select(item);
        Sessions.ShowAll = false;
        Page = AppPage.Sessions;
    }

    /// <summary>
    /// Starts tracking, carrying on a session paused for an update if there is one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStart))]
    private void Start()
    {
        // The same instant starts the recorder, metrics and autosave clock and decides whether a
        // paused session is still resumable.
        var now = DateTimeOffset.Now;
        // This takes _resumable, so a failed start below has to put it back.
        var resume = TakeResumable(now);
        _recorder = resume is null
            ? new SessionRecorder(Guid.NewGuid(), now, AppVersion)
            : SessionRecorder.Resume(resume, AppVersion);
        // A resumed session keeps its signed-in mark; Snapshot can only turn it on, never off.
        _sessionSignedIn = resume?.SignedIn ?? false;
        _metrics = TrackingMetrics.Start(now);
        AppLog.Info(
            (resume is null ? "Tracking started" : $"Tracking resumed (session since {resume.StartedAt.ToLocalTime():HH:mm})") +
            $": {Settings.ProcessName}, every {Settings.IntervalMs} ms, {Profile.Regions.Count} region(s), OCR {Settings.OcrLanguage}");
        // The trace is optional: if its folder cannot be created, the failure is logged and
        // tracking carries on without it.
        if (Settings.DiagnosticTrace)
        {
            try
            {
                _trace = new DiagnosticTrace(AppPaths.LogsDirectory, now, Profile, AppVersion);
                AppLog.Info($"Diagnostic trace: {_trace.Directory}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                AppLog.Warn("Diagnostic trace couldn't start", exception);
            }
        }

        Feed.Reset();
        if (resume is not null)
        {
            // The resumed events are replayed into the feed with times rebuilt from StartedAt plus
            // each offset; for example a start at 13:00 with an offset of 90 seconds gives
            // 13:01:30.
            Feed.Add(resume.Events.Select(e => new GameEvent(
                resume.StartedAt.AddSeconds(e.OffsetSeconds), e.Kind, e.Name, e.Amount, e.Junk, e.Agent)), true);
        }

        Recap = null;
        // A new run has not seen the game yet, so Tick cannot end it for a game that closed
        // earlier.
        _gameSeen = false;
        _gameGoneSince = null;
        LiveSamples = [];
        LiveStartedAt = _recorder.StartedAt;
        LiveDurationSeconds = 1;
        // The autosave clock counts from the start, so the first save comes a minute in.
        _lastAutosave = now;
        Sessions.ActiveSessionId = _recorder.Id;

        // An old result left on screen would look as if fresh OCR produced it.
        foreach (var reading in Readings)
        {
            reading.Gained = null;
            reading.PerHour = null;
            reading.GainedValue = null;
            reading.PerHourValue = null;
        }

        // A non-null problem means capture did not start: the setup above is undone, the paused
        // session is put back for a later try, and the error shows in the status.
        if (_capture.Start(Settings) is { } problem)
        {
            _trace?.Dispose();
            _trace = null;
            _metrics = null;
            _recorder = null;
            _resumable = resume;
            Sessions.ActiveSessionId = resume?.Id;
            SetStatus(TrackerState.Error, problem);
            return;
        }

        // IsRunning turns true only after capture started; Tick runs at once so the session line
        // appears without waiting a second.
        IsRunning = true;
        _clock.Start();
        Tick();
    }

    /// <summary>
    /// Hands over the session paused for an update, if it's still recent enough to carry on
    /// rather than close out.
    /// </summary>
    private TrackingSession? TakeResumable(DateTimeOffset now)
    {
        // Taken exactly once: _resumable is cleared whichever way this goes.
        var resumable = _resumable;
        _resumable = null;
        if (resumable is null)
        {
            return null;
        }

        // For example, paused at 10:00 and started at 10:08 resumes it; started at 10:11 it is
        // saved as finished.
        if (now - resumable.EndedAt <= ResumeWithin)
        {
            return resumable;
        }

        AppLog.Info($"Session {resumable.Id} was paused too long ago to carry on: it's finished");
        Sessions.ActiveSessionId = null;
        // Listed only when the save worked, as FinishSession does, so the list matches the disk.
        if (TrySave(resumable))
        {
            Sessions.OnSessionFinished(resumable);
        }

        return null;
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private async Task StopAsync()
    {
        // A second caller waits for the first stop instead of returning while it still runs.
        if (_stopping is { } stopping)
        {
            await stopping;
            return;
        }

        if (!IsRunning)
        {
            return;
        }

        _stopping = StopSessionAsync();
        try
        {
            await _stopping;
        }
        finally
        {
            // Cleared even when the stop throws, so a later stop can run.
            _stopping = null;
        }
    }

    private async Task StopSessionAsync()
    {
        // The game's state is read before stopping, because stopping the capture can report
        // WaitingForGame and clear IsGameRunning through SetStatus.
        var gameOpen = IsGameRunning;
        // Capture hands back events still in flight; they are recorded, fed and counted before the
        // session is finished, so none are lost.
        var events = await _capture.StopAsync();
        RecordEvents(events);
        Feed.Add(events, false);
        _metrics?.Counted(events);
        _trace?.Dispose();
        _trace = null;
        // Metrics are flushed at the moment of stopping and then dropped.
        _metrics?.Flush(DateTimeOffset.Now);
        _metrics = null;
        IsRunning = false;
        _clock.Stop();
        SessionText = null;
        SessionElapsed = null;
        // The game state read before stopping is restored, and _gameWasRunning with it, so the
        // next CheckGameAsync does not treat a game that stayed open as just opened.
        IsGameRunning = gameOpen;
        _gameWasRunning = gameOpen;
        FinishSession();
        // Game watching picks up again now that tracking is off, since CheckGameAsync skips while
        // running.
        _ = CheckGameAsync();
    }

    [RelayCommand]
    private async Task ToggleTrackingAsync()
    {
        if (IsRunning)
        {
            await StopAsync();
        }
        else if (CanStart())
        {
            Start();
        }
    }

    [RelayCommand]
    private void ReloadRegions()
    {
        try
        {
            // The regions file is created when missing, so a first run loads a profile instead of
            // failing.
            AppPaths.EnsureRegionsFile();
            Profile = RegionProfile.Load(AppPaths.RegionsFile);
            OnPropertyChanged(nameof(Profile));
        }
        catch (Exception exception)
        {
            // On failure, Profile and Readings keep their previous contents and capture keeps its
            // old profile.
            AppLog.Error("Reading regions.json failed", exception);
            SetStatus(
                TrackerState.Error,
                "Couldn't read your screen areas. Open Screen areas and click Use Division 2 setup.");
            return;
        }

        // Capture gets the new profile even while a session runs.
        _capture.Profile = Profile;
        Readings.Clear();
        // Feed regions produce events rather than a value, so they get no reading row.
        foreach (var region in Profile.Regions.Where(r => r.Kind != RegionValueKind.Feed))
        {
            Readings.Add(new RegionReadingViewModel(region.Name, region.Kind == RegionValueKind.Integer));
        }

        HasFeeds = Profile.Regions.Any(r => r.Kind == RegionValueKind.Feed);

        // The main reading is the first numeric row that SessionRecap.IsXp accepts, else the first
        // numeric row, else null.
        MainReading = Readings.FirstOrDefault(r => r.IsNumber && SessionRecap.IsXp(r.Name))
            ?? Readings.FirstOrDefault(r => r.IsNumber);
        // While running, the status is left to capture's own reports.
        if (!IsRunning)
        {
            SetStatus(TrackerState.Stopped, "Ready");
        }
    }

    [RelayCommand]
    private static void OpenDataFolder()
    {
        // Created first so the folder can be opened even before anything was saved there.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        Open(AppPaths.DataDirectory);
    }

    [RelayCommand(CanExecute = nameof(HasFrame))]
    private void SaveSnapshot()
    {
        if (_lastFrame is not { } frame)
        {
            return;
        }

        // Each snapshot folder is named from the local time down to the second.
        var folder = Path.Combine(
            AppPaths.SnapshotsDirectory,
            DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);

        ImageConversions.SavePng(frame.Frame, Path.Combine(folder, "frame.png"));
        foreach (var reading in frame.Readings)
        {
            // Characters not allowed in file names become '_', for example "XP/h" becomes "XP_h".
            var name = string.Concat(reading.Name.Select(
                c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            if (reading.Processed is { } image)
            {
                ImageConversions.SavePng(image, Path.Combine(folder, name + ".png"));
            }

            // The text file holds the error when there is one, else the text that was read.
            File.WriteAllText(Path.Combine(folder, name + ".txt"), reading.Error ?? reading.Text);
        }

        Open(folder);
    }

    public async Task ShutdownAsync()
    {
        // Stopping runs FinishSession, so a session in progress is saved before the app goes.
        if (IsRunning)
        {
            await StopAsync();
        }
    }

    /// <summary>Recorded before the UI hop so a fast stop can't lose readings in flight.</summary>
    private void RecordEvents(IReadOnlyList<GameEvent> events)
    {
        if (events.Count == 0)
        {
            return;
        }

        // With no recorder, between sessions, the events are dropped.
        _recorder?.RecordEvents(events);
    }

    /// <summary>
    /// Offers the agent name found in the game's files, unless one is already set or this one was declined.
    /// </summary>
    public void OfferDetectedAgentName()
    {
        // An agent name already set means nothing is offered.
        if (!string.IsNullOrWhiteSpace(Settings.AgentName))
        {
            return;
        }

        var name = AgentNameDetector.Find(null);
        // A name declined earlier is not offered again, compared case-insensitively.
        if (name is null || string.Equals(name, Settings.DeclinedAgentName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var confirmed = System.Windows.MessageBox.Show(
            $"Are you playing as {name}?\n\nKnowing your agent name lets us count only your drops when you play in a group.\n\nNot you? Choose No and we'll figure it out as you play, or you can enter it any time in Settings.",
            "IXVIZO.gg Intel",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;
        AppLog.Info($"Agent name in the game's files: {name}, {(confirmed ? "confirmed" : "declined")}");
        try
        {
            // Yes saves the name; No saves it as declined so the same name is not asked about
            // again.
            ApplySettings(confirmed
                ? Settings with { AgentName = name }
                : Settings with { DeclinedAgentName = name });
        }
        catch (IOException exception)
        {
            AppLog.Warn("Couldn't save the agent name", exception);
            return;
        }

        // Reloads the settings page only when it has no unsaved edits, so those edits survive.
        if (!SettingsPage.IsDirty)
        {
            SettingsPage.Load();
        }
    }

    /// <summary>
    /// Raised off the UI thread; the found name is stored only when none is set, so it never
    /// replaces one already chosen.
    /// </summary>
    private void OnAgentNameFound(object? sender, string name)
    {
        _dispatcher.InvokeAsync(() =>
        {
            AppLog.Info($"Agent name found: {name}");
            if (string.IsNullOrWhiteSpace(Settings.AgentName))
            {
                try
                {
                    ApplySettings(Settings with { AgentName = name });
                }
                catch (IOException exception)
                {
                    AppLog.Warn("Couldn't save the agent name", exception);
                    return;
                }

                if (!SettingsPage.IsDirty)
                {
                    SettingsPage.Load();
                }
            }
        });
    }

    /// <summary>
    /// Runs on the capture side: recording, trace and metrics happen here at once, and only the UI
    /// changes go to the dispatcher.
    /// </summary>
    private void OnFrameProcessed(object? sender, FrameProcessedEventArgs processed)
    {
        var frame = processed.Frame;
        var seen = processed.Seen;
        var events = processed.Events;
        var at = processed.At;
        _recorder?.Record(frame.Readings, at);
        RecordEvents(events);
        _trace?.Frame(frame.Frame, frame.Readings, seen, at);
        _metrics?.Frame(frame, seen, events, at);

        // Previews are only built while somebody can see them.
        var previews = frame.Readings
            .Select(r => IsWindowShown && r.Region.Kind != RegionValueKind.Feed && r.Processed is { } image
                ? ImageConversions.ToBitmapSource(image)
                : null)
            .ToArray();

        _dispatcher.InvokeAsync(() =>
        {
            _lastFrame = frame;
            HasFrame = true;
            if (events.Count > 0)
            {
                Feed.Add(events, false);
            }

            // previews was built index for index from frame.Readings, so i pairs each reading with
            // its preview; readings with no row, such as Feed regions, are skipped.
            for (var i = 0; i < frame.Readings.Count; i++)
            {
                var reading = frame.Readings[i];
                var row = Readings.FirstOrDefault(r => r.Name == reading.Name);
                if (row is null)
                {
                    continue;
                }

                // N0 follows the current culture, so 1234567 shows as "1,234,567" under US
                // English; with no number and empty text the row shows "-".
                var value = reading.Number?.ToString("N0")
                    ?? (reading.Text.Length > 0 ? reading.Text : "-");
                if (value != row.Value)
                {
                    // LastChanged moves only when the shown value actually differs.
                    row.LastChanged = DateTime.Now;
                }

                row.Value = value;
                row.RawText = reading.Text;
                row.Error = reading.Error;
                row.Preview = previews[i];
            }
        });
    }

    private void Tick()
    {
        // Between sessions there is nothing to show.
        if (_recorder is null)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        var session = Snapshot(now);
        SessionText = $"Session {Format.Duration(session.Duration)} · since {session.StartedAt.ToLocalTime():HH:mm}";
        SessionElapsed = Format.Duration(session.Duration);
        foreach (var stats in session.Regions)
        {
            var reading = Readings.FirstOrDefault(r => r.Name == stats.Name);
            if (reading is null || !reading.IsNumber)
            {
                continue;
            }

            // A region with no gain yet shows nothing rather than zero.
            reading.Gained = stats.Gained is null ? null : Format.Change(stats.Gained);
            reading.PerHour = session.PerHour(stats) is { } perHour ? Format.Rate(perHour) : null;
            reading.GainedValue = stats.Gained;
            reading.PerHourValue = session.PerHour(stats);
            // Chart data is replaced only for the main reading and only when the sample count
            // changed or the chart is empty, so the chart is not rebound every second.
            if (ReferenceEquals(reading, MainReading)
                && (stats.Samples.Count != LiveSamples.Count || LiveSamples.Count == 0))
            {
                LiveSamples = stats.Samples;
            }
        }

        // Never below one second, even in the first moments of a session.
        LiveDurationSeconds = Math.Max(1, session.Duration.TotalSeconds);

        // The game has been gone long enough that it was quit, not just reloading.
        if (Settings.TrackWithGame && _gameSeen
            && _gameGoneSince is { } goneSince && now - goneSince >= GameClosedGrace)
        {
            // For example, a window lost at 12:00:00 sets _gameGoneSince, and the first tick at
            // 12:00:20 or later stops; clearing it first keeps later ticks from starting a second
            // stop.
            AppLog.Info($"{GameName} closed: session ends");
            _gameGoneSince = null;
            _ = StopAndNotifyAsync();
        }

        // Autosave needs a minute since the last one and some data, so empty sessions are not
        // written.
        if (now - _lastAutosave >= AutosaveInterval && session.HasData)
        {
            _lastAutosave = now;
            // A failed autosave is only logged inside TrySave; the next one comes a minute later.
            TrySave(session);
        }
    }

    private async Task StopAndNotifyAsync()
    {
        await StopAsync();
        // Announced after the stop completes, so the recap exists when the message appears.
        TrackedWithGame?.Invoke(this, ("Session saved", $"{GameName} closed, so tracking stopped. Your recap is in the app."));
    }

    private TrackingSession Snapshot(DateTimeOffset now)
    {
        // Once any snapshot sees an account, the session stays marked signed in, because |= never
        // clears the flag.
        _sessionSignedIn |= Account.HasAccount;
        // Requires a recorder; Tick and FinishSession check for null before calling.
        return _recorder!.Snapshot(now) with { SignedIn = _sessionSignedIn };
    }

    /// <summary>
    /// Pauses the session for an update, or saves it and shows the recap; a session with nothing in it is deleted.
    /// </summary>
    private void FinishSession()
    {
        if (_recorder is null)
        {
            return;
        }

        // The recorder is cleared right after the snapshot, so a second call returns at the null
        // check.
        var session = Snapshot(DateTimeOffset.Now);
        _recorder = null;
        LiveSamples = [];
        // Only a session with data is suspended; an empty one falls through and is deleted like
        // any other.
        if (_suspending && session.HasData)
        {
            try
            {
                _sessionStore.Suspend(session);
                _resumable = session;
                AppLog.Info($"Session {session.Id} paused for the update");
                // Returns early: no recap, the active id stays, and no update check, since the
                // restart follows.
                return;
            }
            catch (IOException exception)
            {
                // A failed suspend falls through and the session is saved as finished instead.
                AppLog.Error("Pausing the session failed; it ends here", exception);
            }
        }

        Sessions.ActiveSessionId = null;
        if (session.HasData)
        {
            if (TrySave(session))
            {
                // The recap appears only when the save worked, so it always matches a session on
                // disk.
                Recap = new RecapViewModel(Sessions.OnSessionFinished(session));
            }
        }
        else
        {
            // Removes anything of this session already on disk, since an empty session is not
            // kept.
            _sessionStore.Delete(session);
        }

        // A finished session is a moment to look for updates, still subject to spacing.
        CheckForUpdateSoon();
    }

    private bool TrySave(TrackingSession session)
    {
        try
        {
            _sessionStore.Save(session);
            return true;
        }
        catch (IOException exception)
        {
            AppLog.Error("Saving session failed", exception);
            return false;
        }
    }

    private void SetStatus(TrackerState state, string? message)
    {
        // Logs only when the state or message changes, so repeated identical reports do not flood
        // the log and trace.
        if (state != State || message != StatusText)
        {
            var line = $"Tracker: {state} ({message})";
            if (state == TrackerState.Error)
            {
                AppLog.Warn(line, null);
            }
            else
            {
                AppLog.Info(line);
            }

            _trace?.Note(line, DateTimeOffset.Now);
        }

        State = state;
        // A null message shows the state's name instead.
        StatusText = message ?? state.ToString();
        // When stopped, the state is shown but game presence is left to CheckGameAsync.
        if (!IsRunning)
        {
            return;
        }

        if (state == TrackerState.Capturing)
        {
            // Capturing proves the game window is there, so the grace timer resets.
            IsGameRunning = true;
            _gameSeen = true;
            _gameGoneSince = null;
            return;
        }

        if (state == TrackerState.WaitingForGame)
        {
            IsGameRunning = false;
            // ??= keeps the time the window was first lost, so repeated WaitingForGame reports
            // don't restart the 20-second grace.
            _gameGoneSince ??= DateTimeOffset.Now;
        }
    }

    private static ItemCatalog LoadCatalog()
    {
        try
        {
            // Reads the item list from an embedded resource; a missing resource gives an empty
            // catalog.
            using var stream = typeof(MainViewModel).Assembly.GetManifestResourceStream("DormeVel.Loadout.references.zip");
            return stream is null ? ItemCatalog.Empty : ItemCatalog.Load(stream);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Read or parse failures leave the app running with an empty catalog.
            AppLog.Warn("Couldn't read the item list", exception);
            return ItemCatalog.Empty;
        }
    }

    /// <summary>
    /// Shell execute lets the system open a folder in its file browser.
    /// </summary>
    private static void Open(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
}
