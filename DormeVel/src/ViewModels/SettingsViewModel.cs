/*
 * Keeps an editable copy of the saved settings for the Settings page and writes it back only on
 * Save. Load copies `_main.Settings` into the observable properties while `_loading` is set, so
 * that copying does not count as an edit. Every other change to a form field passes through the
 * `OnPropertyChanged` override, which sets `IsDirty` and clears `Message`. Save checks the program
 * name and the port, builds a new record with `with`, hands it to `_main.ApplySettings`, reloads
 * the form and reports changes that only apply later. Module and account-feature events re-raise
 * the computed visibility properties, so the page follows cards switched elsewhere.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DormeVel.Services;
using Windows.Media.Ocr;

namespace DormeVel.ViewModels;

/// <summary>
/// The Settings page: every knob behind the app's settings file except the tracking regions, which get
/// a page of their own.
///
/// The form is deliberately a copy of <see cref="AppSettings"/> until Save is clicked. Editing an
/// observable property that belongs to the live app engine (the measured interval, the OCR language)
/// would otherwise show up in the service layer mid-keystroke.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the saved settings, module state, running state and shortcut errors, and takes the
    /// finished record in ApplySettings.
    /// </summary>
    private readonly MainViewModel _main;

    /// <summary>
    /// True only while Load is copying values in. `OnPropertyChanged` still forwards each
    /// notification to the UI, but it skips dirty marking while this is set.
    /// </summary>
    private bool _loading;

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        // Sorted by display name. Load falls back to the first entry when the saved tag isn't
        // installed. If no language is installed, `OcrLanguage` ends up null and Save keeps the
        // previous tag.
        Languages = [.. OcrEngine.AvailableRecognizerLanguages
            .Select(l => new LanguageOption(l.LanguageTag, l.DisplayName))
            .OrderBy(l => l.Name)];

        // Must run after Languages is filled, because Load looks the saved tag up in it.
        Load();

        // The cards above this page switch on and off: its copy has to follow.
        main.Modules.Changed += (_, _) =>
        {
            // These values are computed from module state, so no setter raises them. Each one is
            // also on the exclusion list in `OnPropertyChanged`, so raising it here doesn't mark
            // the form dirty.
            OnPropertyChanged(nameof(IsTrackingOn));
            OnPropertyChanged(nameof(IsBuildOn));
            OnPropertyChanged(nameof(IsVendorOn));
            OnPropertyChanged(nameof(IsRollsOn));
            OnPropertyChanged(nameof(WindowCardTitle));
            OnPropertyChanged(nameof(IsOverlayOn));
            OnPropertyChanged(nameof(IsStreamOverlayOn));
            OnPropertyChanged(nameof(HasOverlays));
            OnPropertyChanged(nameof(ShowsLoadoutSettings));
            OnPropertyChanged(nameof(ShowsLoadoutHotkey));
        };
        main.Account.PropertyChanged += (_, e) =>
        {
            // Only a change to Features can change the loadout card's visibility.
            if (e.PropertyName != nameof(AccountViewModel.Features)) return;
            OnPropertyChanged(nameof(ShowsLoadoutSettings));
            OnPropertyChanged(nameof(ShowsLoadoutHotkey));
        };
    }

    /// <summary>The page under the settings: sign-in, plan, team.</summary>
    public AccountViewModel Account => _main.Account;

    /// <summary>The languages the OCR engine can read on this machine.</summary>
    public IReadOnlyList<LanguageOption> Languages { get; }

    [ObservableProperty] public partial string ProcessName { get; set; } = "";

    /// <summary>
    /// Held in seconds, and Load keeps it between 0.25 and 10. Save turns it back into rounded
    /// milliseconds, for example 0.25 becomes 250.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IntervalText))]
    public partial double IntervalSeconds { get; set; }

    [ObservableProperty] public partial string? OcrLanguage { get; set; }

    [ObservableProperty] public partial bool MinimizeToTray { get; set; }
    [ObservableProperty] public partial bool StartWithWindows { get; set; }
    [ObservableProperty] public partial bool TrackOnLaunch { get; set; }
    [ObservableProperty] public partial bool TrackWithGame { get; set; }

    /// <summary>The Plan page: what each tier gives.</summary>
    public FeaturesViewModel Features => _main.Features;

    [ObservableProperty] public partial string ToggleHotkey { get; set; } = "";
    [ObservableProperty] public partial string BuildHotkey { get; set; } = "";
    [ObservableProperty] public partial string VendorHotkey { get; set; } = "";
    [ObservableProperty] public partial string RollHotkey { get; set; } = "";

    /// <summary>What the active loadout follows: every read, or only its hotkey.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsLoadoutHotkey))]
    public partial LoadoutUpdates LoadoutUpdates { get; set; }

    [ObservableProperty] public partial string LoadoutHotkey { get; set; } = "";

    /// <summary>
    /// Pairs each enum value with its label for the combo box. The same pattern is used for the
    /// overlay positions, the overlay layouts and the update channels.
    /// </summary>
    public IReadOnlyList<LoadoutUpdatesOption> LoadoutUpdateOptions { get; } =
    [
        new(LoadoutUpdates.Automatic, "Every read from the game"),
        new(LoadoutUpdates.Shortcut, "Only its own shortcut"),
    ];

    /// <summary>Whether there's an active loadout's signal to take: the card only exists on a plan that shows one.</summary>
    public bool ShowsLoadoutSettings => IsBuildOn && _main.Account.Features.ActiveLoadout;

    /// <summary>The shortcut only matters once it's what the loadout follows.</summary>
    public bool ShowsLoadoutHotkey => ShowsLoadoutSettings && LoadoutUpdates == LoadoutUpdates.Shortcut;

    [ObservableProperty] public partial bool SyncSessions { get; set; }
    [ObservableProperty] public partial bool DiagnosticTrace { get; set; }

    /// <summary>The name shown on your sessions.</summary>
    [ObservableProperty] public partial string AgentName { get; set; } = "";

    // Which modules are switched on, for the copy that depends on them.
    public bool IsTrackingOn => _main.Modules.IsOn(AppModules.Tracking);
    public bool IsBuildOn => _main.Modules.IsOn(AppModules.Build);
    public bool IsVendorOn => _main.Modules.IsOn(AppModules.Vendor);
    public bool IsRollsOn => _main.Modules.IsOn(AppModules.Rolls);
    /// <summary>
    /// With none of the four shortcut-owning modules on, the card only holds window options, so its
    /// title drops the shortcuts.
    /// </summary>
    public string WindowCardTitle =>
        IsTrackingOn || IsBuildOn || IsVendorOn || IsRollsOn ? "Window and shortcuts" : "Window";

    public bool IsOverlayOn => _main.Modules.IsOn(AppModules.Overlay);
    public bool IsStreamOverlayOn => _main.Modules.IsOn(AppModules.StreamOverlay);

    /// <summary>Whatever is still drawn over the game when the Settings page is showing.</summary>
    public bool HasOverlays => IsOverlayOn || IsStreamOverlayOn;

    [ObservableProperty] public partial OverlayPosition OverlayPosition { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OverlayScaleText))]
    public partial double OverlayScale { get; set; }

    /// <summary>
    /// The scale is held as a whole percentage, so 125 shows as "125%".
    /// </summary>
    public string OverlayScaleText => $"{OverlayScale:0}%";

    [ObservableProperty] public partial bool OverlayHideFromCapture { get; set; }
    [ObservableProperty] public partial OverlayLayout OverlayLayout { get; set; }

    public IReadOnlyList<OverlayPositionOption> OverlayPositions { get; } =
    [
        new(OverlayPosition.TopLeft, "Top left"),
        new(OverlayPosition.TopRight, "Top right"),
        new(OverlayPosition.Left, "Left"),
        new(OverlayPosition.Right, "Right"),
        new(OverlayPosition.BottomLeft, "Bottom left"),
        new(OverlayPosition.BottomRight, "Bottom right"),
    ];

    public IReadOnlyList<OverlayLayoutOption> OverlayLayouts { get; } =
    [
        new(OverlayLayout.Full, "Full"),
        new(OverlayLayout.Compact, "Compact"),
    ];

    /// <summary>The port has to survive half-typed input, so it's text until Save checks it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StreamOverlayUrl))]
    public partial string StreamOverlayPort { get; set; } = "";

    /// <summary>
    /// Built from the saved port rather than the typed text, so the address shown, copied and
    /// previewed is the one in effect until Save. It is still re-raised as the text changes.
    /// </summary>
    public string StreamOverlayUrl => $"http://localhost:{_main.Settings.StreamOverlayPort}/";

    public string? StreamOverlayError => _main.StreamOverlayError;

    /// <summary>
    /// Gates the Save and Discard commands. It is cleared only by Load.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DiscardCommand))]
    [NotifyPropertyChangedFor(nameof(ShowsSaveBar))]
    public partial bool IsDirty { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsSaveBar))]
    public partial string? Message { get; set; }

    [ObservableProperty] public partial bool MessageIsError { get; set; }

    /// <summary>
    /// The bar stays up after saving while a message is showing, even though nothing is unsaved.
    /// </summary>
    public bool ShowsSaveBar => IsDirty || Message != null;

    /// <summary>Why a shortcut in the form won't be taken yet, if it's one of them.</summary>
    public string? HotkeyError => _main.HotkeyError;

    public string? BuildHotkeyError => _main.BuildHotkeyError;
    public string? LoadoutHotkeyError => _main.LoadoutHotkeyError;
    public string? VendorHotkeyError => _main.VendorHotkeyError;
    public string? RollHotkeyError => _main.RollHotkeyError;

    public string DataFolder => AppPaths.DataDirectory;

    [ObservableProperty] public partial UpdateChannel UpdateChannel { get; set; }

    public IReadOnlyList<UpdateChannelOption> UpdateChannels { get; } =
    [
        new(UpdateChannel.Stable, "Stable (recommended)"),
        new(UpdateChannel.Experimental, "Experimental: every change, right away"),
    ];

    /// <summary>The channel used while none has been chosen.</summary>
    private static UpdateChannel DefaultChannel => UpdateService.InstalledChannel.GetValueOrDefault();

    public string AppVersion => _main.Version;
    public bool UpdatesEnabled => _main.UpdatesEnabled;

    /// <summary>
    /// With "0.##" the value keeps at most two decimals and drops trailing zeros: 0.5 shows "0.5
    /// seconds" and 2.25 shows "2.25 seconds". Only exactly 1 takes the singular.
    /// </summary>
    public string IntervalText =>
        IntervalSeconds == 1 ? "1 second" : $"{IntervalSeconds:0.##} seconds";

    /// <summary>Copy the saved settings back into the form. Used when the page opens, or when changes are thrown away.</summary>
    public void Load()
    {
        _loading = true;

        var settings = _main.Settings;
        ProcessName = settings.ProcessName;
        // Converts milliseconds to seconds inside the form's range. A saved 100 ms shows as 0.25
        // s, and 15000 ms shows as 10 s.
        IntervalSeconds = Math.Clamp(settings.IntervalMs / 1000.0, 0.25, 10);
        OcrLanguage = Languages.Any(l => l.Tag == settings.OcrLanguage)
            ? settings.OcrLanguage
            : Languages.FirstOrDefault()?.Tag;
        MinimizeToTray = settings.MinimizeToTray;
        StartWithWindows = settings.StartWithWindows;
        TrackOnLaunch = settings.TrackOnLaunch;
        TrackWithGame = settings.TrackWithGame;
        ToggleHotkey = settings.ToggleHotkey;
        BuildHotkey = settings.BuildHotkey;
        VendorHotkey = settings.VendorHotkey;
        RollHotkey = settings.RollHotkey;
        LoadoutUpdates = settings.LoadoutUpdates;
        LoadoutHotkey = settings.LoadoutHotkey;
        SyncSessions = settings.SyncSessions;
        DiagnosticTrace = settings.DiagnosticTrace;
        AgentName = settings.AgentName;
        OverlayPosition = settings.OverlayPosition;
        // Turns the saved fraction into a percentage snapped to steps of 5 within 50 to 200. For
        // example, 1.23 gives 123 / 5 = 24.6, which rounds to 25, then times 5 gives 125. A saved
        // 3.0 gives 300, which clamps to 200.
        OverlayScale = Math.Clamp(Math.Round(settings.OverlayScale * 100 / 5) * 5, 50, 200);
        OverlayHideFromCapture = settings.OverlayHideFromCapture;
        OverlayLayout = settings.OverlayLayout;
        // Uses the invariant culture so the text holds plain digits, matching the `int.TryParse`
        // check in Save.
        StreamOverlayPort = settings.StreamOverlayPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // An unset channel shows as the installed channel's default.
        UpdateChannel = settings.UpdateChannel ?? DefaultChannel;

        // `IsDirty` is cleared after the flag drops, because the assignments above never set it.
        // The error properties are raised because they are read from `_main`, which may have
        // changed since the page last asked.
        _loading = false;
        IsDirty = false;
        OnPropertyChanged(nameof(HotkeyError));
        OnPropertyChanged(nameof(BuildHotkeyError));
        OnPropertyChanged(nameof(LoadoutHotkeyError));
        OnPropertyChanged(nameof(VendorHotkeyError));
        OnPropertyChanged(nameof(RollHotkeyError));
        OnPropertyChanged(nameof(StreamOverlayError));
    }

    [RelayCommand(CanExecute = nameof(IsDirty))]
    private void Save()
    {
        // Trims the name and removes a trailing ".exe" in any case, so " TheDivision2.EXE" becomes
        // "TheDivision2".
        var process = ProcessName.Trim();
        if (process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            process = process[..^4];

        // No path separators or invalid name characters: it's a program name, not a path.
        if (process.Length == 0 || process.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            ShowMessage("Enter the game program's name under Advanced. For The Division 2 it's TheDivision2.", isError: true);
            return;
        }

        // Leading and trailing spaces are allowed. Text that isn't a whole number, or any port
        // below 1024, is refused, and nothing is applied.
        bool portOk = int.TryParse(StreamOverlayPort.Trim(), out var port) && port is >= 1024 and <= 65535;
        if (!portOk)
        {
            ShowMessage("Enter a stream overlay port from 1024 to 65535 under Advanced.", isError: true);
            return;
        }

        // `with` starts from the saved record, so settings this form doesn't show, such as the
        // tracking regions, keep their values. Interval seconds become rounded milliseconds and
        // the scale percentage becomes a fraction again (125 becomes 1.25). A channel that was
        // unset and is still the default stays null, so it keeps following the installed channel.
        var previous = _main.Settings;
        var next = previous with
        {
            ProcessName = process,
            IntervalMs = (int)Math.Round(IntervalSeconds * 1000),
            OcrLanguage = OcrLanguage ?? previous.OcrLanguage,
            MinimizeToTray = MinimizeToTray,
            StartWithWindows = StartWithWindows,
            TrackOnLaunch = TrackOnLaunch,
            TrackWithGame = TrackWithGame,
            ToggleHotkey = ToggleHotkey,
            BuildHotkey = BuildHotkey,
            VendorHotkey = VendorHotkey,
            RollHotkey = RollHotkey,
            LoadoutUpdates = LoadoutUpdates,
            LoadoutHotkey = LoadoutHotkey,
            SyncSessions = SyncSessions,
            DiagnosticTrace = DiagnosticTrace,
            AgentName = AgentName.Trim(),
            OverlayPosition = OverlayPosition,
            OverlayScale = OverlayScale / 100,
            OverlayHideFromCapture = OverlayHideFromCapture,
            OverlayLayout = OverlayLayout,
            StreamOverlayPort = port,
            UpdateChannel = previous.UpdateChannel == null && UpdateChannel == DefaultChannel
                ? null
                : UpdateChannel,
        };

        try
        {
            // Only an `IOException` is caught. The form then stays dirty, and the message is shown
            // because `Message` doesn't count as an edit.
            _main.ApplySettings(next);
        }
        catch (IOException exception)
        {
            ShowMessage($"Couldn't save your settings: {exception.Message}", isError: true);
            return;
        }

        // Reloading clears `IsDirty`, shows the values as applied (for example the snapped scale
        // and trimmed name) and refreshes the error properties read below.
        Load();

        var notes = new List<string>();
        // A stream overlay error found while applying is reported alongside the save.
        if (StreamOverlayError is { } error) notes.Add(error);
        // Only relevant while tracking runs, since these three values are picked up when tracking
        // starts.
        if (_main.IsRunning &&
            (next.ProcessName != previous.ProcessName ||
             next.IntervalMs != previous.IntervalMs ||
             next.OcrLanguage != previous.OcrLanguage))
        {
            notes.Add("Some changes take effect the next time you start tracking.");
        }

        if (_main.IsRunning && next.AgentName != previous.AgentName)
            notes.Add("Your agent name is used from your next session.");

        // Compares the effective channels, so moving between unset and the explicit default is not
        // reported as a change.
        if ((next.UpdateChannel ?? DefaultChannel) != (previous.UpdateChannel ?? DefaultChannel))
        {
            notes.Add(!UpdatesEnabled
                ? "Updates only run in the installed app."
                : UpdateChannel == Services.UpdateChannel.Experimental
                    ? "Looking for the newest experimental version now. When it's downloaded, the app offers to restart."
                    : "Looking for the newest stable version now. When it's downloaded, the app offers to restart into it.");
        }

        if (_main.IsRunning && next.DiagnosticTrace != previous.DiagnosticTrace)
            notes.Add("Recording starts or stops with your next session.");

        // Without notes, a short toast replaces the save bar's message.
        if (notes.Count == 0)
        {
            Message = null;
            _main.Toast("Settings saved");
        }
        else
        {
            ShowMessage($"Saved. {string.Join(" ", notes)}", isError: false);
        }

        // Sync just switched on: send what is still waiting.
        if (next.SyncSessions && !previous.SyncSessions) _ = _main.Sessions.SyncPendingAsync(false);
    }

    /// <summary>
    /// Load throws away edits by copying the saved settings back in. The message is cleared
    /// separately because Load leaves it as it is.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsDirty))]
    private void Discard()
    {
        Load();
        Message = null;
    }

    [RelayCommand]
    private void DismissMessage() => Message = null;

    [RelayCommand]
    private void OpenScreenAreas() => _main.Page = AppPage.Regions;

    [RelayCommand]
    private void OpenDataFolder()
    {
        // Creates the folder first so the shell has something to open. Nothing happens to a folder
        // that already exists. `UseShellExecute` lets the shell open the directory path.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        Process.Start(new ProcessStartInfo(AppPaths.DataDirectory) { UseShellExecute = true });
    }

    [RelayCommand]
    private void OpenLogsFolder()
    {
        // Same approach as the data folder, for the logs directory.
        Directory.CreateDirectory(AppPaths.LogsDirectory);
        Process.Start(new ProcessStartInfo(AppPaths.LogsDirectory) { UseShellExecute = true });
    }

    [RelayCommand]
    private void CopyStreamOverlayUrl()
    {
        // `Clipboard.SetText` throws an `ExternalException` when the clipboard can't be opened,
        // for instance while another program holds it.
        try
        {
            Clipboard.SetText(StreamOverlayUrl);
            _main.Toast("Address copied: paste it as a Browser source's URL in OBS");
        }
        catch (ExternalException)
        {
            ShowMessage("Couldn't copy the address. Try again in a moment.", isError: true);
        }
    }

    [RelayCommand]
    private void PreviewStreamOverlay()
    {
        // The request can set the error on `_main`, so the property is raised again before it is
        // read.
        _main.RequestStreamPreview();
        OnPropertyChanged(nameof(StreamOverlayError));
        if (StreamOverlayError is { } error)
        {
            ShowMessage(error, isError: true);
            return;
        }

        // Opens the saved-port address in the default browser with the preview query added.
        Process.Start(new ProcessStartInfo(StreamOverlayUrl + "?preview=1") { UseShellExecute = true });
    }

    /// <summary>
    /// Called from outside when shortcut registration changes, because those errors are computed on
    /// `_main` and no setter here raises them.
    /// </summary>
    public void RefreshHotkeyError()
    {
        OnPropertyChanged(nameof(HotkeyError));
        OnPropertyChanged(nameof(BuildHotkeyError));
        OnPropertyChanged(nameof(LoadoutHotkeyError));
        OnPropertyChanged(nameof(VendorHotkeyError));
        OnPropertyChanged(nameof(RollHotkeyError));
    }

    /// <summary>
    /// Every notification, including generated ones, passes through here after the UI is told.
    /// Properties on the list are computed or status values, and every other name is treated as a
    /// form edit. A new computed property must be added to the list, or raising it will mark the
    /// form dirty. Setting `IsDirty` and `Message` below doesn't recurse into dirty marking,
    /// because both are on the list.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (_loading) return;
        if (e.PropertyName is nameof(IsDirty) or nameof(Message) or nameof(MessageIsError) or nameof(ShowsSaveBar)
            or nameof(IntervalText) or nameof(IsTrackingOn) or nameof(HotkeyError) or nameof(IsOverlayOn)
            or nameof(HasOverlays) or nameof(OverlayScaleText) or nameof(StreamOverlayUrl)
            or nameof(BuildHotkeyError) or nameof(StreamOverlayError) or nameof(LoadoutHotkeyError)
            or nameof(ShowsLoadoutHotkey) or nameof(IsStreamOverlayOn) or nameof(VendorHotkeyError)
            or nameof(IsBuildOn) or nameof(IsRollsOn) or nameof(WindowCardTitle) or nameof(RollHotkeyError)
            or nameof(IsVendorOn) or nameof(ShowsLoadoutSettings))
        {
            return;
        }

        IsDirty = true;
        Message = null;
    }

    /// <summary>
    /// `Message` is set before `MessageIsError`, because clearing or setting `Message` runs
    /// `OnMessageChanged`.
    /// </summary>
    private void ShowMessage(string message, bool isError)
    {
        Message = message;
        MessageIsError = isError;
    }

    /// <summary>
    /// Clearing the message resets the error flag, so a later message that doesn't set the flag
    /// isn't styled as an error.
    /// </summary>
    partial void OnMessageChanged(string? value)
    {
        if (value == null) MessageIsError = false;
    }
}
