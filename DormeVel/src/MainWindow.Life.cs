using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using DormeVel.Core.Overlay;
using DormeVel.Services;
using DormeVel.ViewModels;
using DormeVel.Views;

namespace DormeVel;

/// <summary>
/// What only the window hooks up: the tray icon, the global shortcuts, the stream overlay's server,
/// the in-game overlay window, toasts, starting with Windows, and closing down.
/// </summary>
public partial class MainWindow
{
    private const int WmHotkey = 0x0312;
    /// <summary>RegisterHotKey's MOD_NOREPEAT: a held key fires once.</summary>
    private const uint ModNoRepeat = 0x4000;

    // The ids the shortcuts are registered under.
    private const int ToggleHotkeyId = 1;
    private const int BuildHotkeyId = 2;
    private const int LoadoutHotkeyId = 3;
    private const int VendorHotkeyId = 4;
    private const int RollHotkeyId = 5;

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The stream overlay's page, shipped in the app (Assets/overlay.html).</summary>
    private static readonly Lazy<string> StreamOverlayPage = new(() =>
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("DormeVel.Overlay.overlay.html")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private TrayIcon _tray = null!;
    private IntPtr _handle;
    private OverlayServer? _streamOverlay;
    private OverlayWindow? _overlayWindow;
    /// <summary>Set once closing has begun, so the second Close, after the shutdown, goes through.</summary>
    private bool _closing;
    private bool _closed;

    partial void ConnectWindowLife(bool proceedPending)
    {
        var vm = _viewModel;
        // A window kept hidden at start counts as not shown, so showing it later checks for updates.
        vm.IsWindowShown = !proceedPending;

        _tray = new TrayIcon();
        _tray.OpenRequested += (_, _) => ShowFromTray();
        _tray.ToggleRequested += (_, _) => vm.ToggleTrackingCommand.Execute(null);
        _tray.UpdateRequested += async (_, _) => await vm.RestartToUpdateAsync(inTray: true);
        _tray.ExitRequested += (_, _) => Close();
        UpdateTray();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.IsRunning) or nameof(MainViewModel.StatusLabel)
                or nameof(MainViewModel.IsTrackingOn) or nameof(MainViewModel.ReadyUpdate))
            {
                UpdateTray();
            }
        };
        vm.TrackedWithGame += (_, notice) => _tray.Notify(notice.Title, notice.Message);
        vm.UpdateReady += (_, _) =>
            _tray.Notify("Update ready", $"{vm.ReadyUpdate?.Version} installs when you restart or quit.");

        // The shortcuts arrive as messages to this window, so its handle is made now, shown or not.
        _handle = new WindowInteropHelper(this).EnsureHandle();
        HwndSource.FromHwnd(_handle).AddHook(OnWindowMessage);
        RegisterHotkeys();
        vm.Account.PropertyChanged += (_, e) =>
        {
            // The plan decides whether there is an active loadout to send with its shortcut.
            if (e.PropertyName == nameof(AccountViewModel.Features))
            {
                RegisterHotkeys();
            }
        };

        vm.Overlay.IsCompact = vm.Settings.OverlayLayout == OverlayLayout.Compact;
        vm.Overlay.Changed += (_, _) => _streamOverlay?.Publish(vm.Overlay.ToJson());
        vm.StreamPreviewRequested += (_, _) =>
        {
            // The settings page opens the page once the server is up, or shows why it isn't.
            if (_streamOverlay is null)
            {
                StartStreamOverlay();
            }
        };
        UpdateOverlays();
        vm.Modules.Changed += (_, _) =>
        {
            RegisterHotkeys();
            UpdateOverlays();
        };

        KeepStartWithWindows();
        vm.SettingsChanged += (_, _) =>
        {
            RegisterHotkeys();
            vm.Build.RefreshHint();
            vm.Vendor.RefreshHint();
            vm.Rolls.RefreshHint();
            vm.Overlay.IsCompact = vm.Settings.OverlayLayout == OverlayLayout.Compact;
            _overlayWindow?.Apply(vm.Settings);
            UpdateOverlays();
            KeepStartWithWindows();
        };

        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            Toast.Visibility = Visibility.Collapsed;
        };
        vm.ToastRequested += (_, message) =>
        {
            ToastText.Text = message;
            Toast.Visibility = Visibility.Visible;
            // A new toast gets its full time on screen.
            _toastTimer.Stop();
            _toastTimer.Start();
        };

        IsVisibleChanged += (_, _) => UpdateShown();
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && vm.Settings.MinimizeToTray)
            {
                Hide();
            }
            UpdateShown();
        };
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            _closed = true;
            _toastTimer.Stop();
            _streamOverlay?.Dispose();
            _tray.Dispose();
        };
    }

    private void UpdateShown() => _viewModel.IsWindowShown = IsVisible && WindowState != WindowState.Minimized;

    private void UpdateTray()
    {
        _tray.SetTracking(_viewModel.IsRunning, _viewModel.StatusLabel);
        _tray.SetTrackingAvailable(_viewModel.IsTrackingOn);
        _tray.SetUpdate(_viewModel.ReadyUpdate?.Version);
    }

    /// <summary>
    /// Holds the close until a running session is stopped and saved, then closes for good. An app
    /// shutdown ignores the cancel and closes at once.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_closing)
        {
            return;
        }

        _closing = true;
        e.Cancel = true;
        // Queued first, so a ready update installs on every way out.
        _viewModel.OnExiting();
        Hide();
        try
        {
            await _viewModel.ShutdownAsync();
        }
        finally
        {
            if (!_closed)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Registers the shortcuts of the features that are on, afresh, and says on the settings page
    /// which couldn't be taken.
    /// </summary>
    private void RegisterHotkeys()
    {
        // All are let go first, so two shortcuts swapping keys don't collide with each other.
        foreach (var id in new[] { ToggleHotkeyId, BuildHotkeyId, LoadoutHotkeyId, VendorHotkeyId, RollHotkeyId })
        {
            UnregisterHotKey(_handle, id);
        }

        var vm = _viewModel;
        var settings = vm.Settings;
        vm.HotkeyError = Register(ToggleHotkeyId, settings.ToggleHotkey, vm.IsTrackingOn);
        vm.BuildHotkeyError = Register(BuildHotkeyId, settings.BuildHotkey, vm.IsBuildOn);
        vm.LoadoutHotkeyError = Register(LoadoutHotkeyId, settings.LoadoutHotkey, vm.WantsLoadoutHotkey);
        vm.VendorHotkeyError = Register(VendorHotkeyId, settings.VendorHotkey, vm.IsVendorOn);
        vm.RollHotkeyError = Register(RollHotkeyId, settings.RollHotkey, vm.IsRollsOn);
        vm.SettingsPage.RefreshHotkeyError();
    }

    /// <returns>What to tell the player when the shortcut couldn't be taken; null when it was, or
    /// when there is none to take.</returns>
    private string? Register(int id, string text, bool wanted)
    {
        if (!wanted || string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (Hotkey.TryParse(text, out var hotkey)
            && RegisterHotKey(_handle, id, (uint)hotkey.Modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(hotkey.Key)))
        {
            return null;
        }

        AppLog.Warn($"Shortcut {text} couldn't be registered");
        return $"{text} couldn't be set: another app may already use it. Pick another shortcut.";
    }

    private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey)
        {
            handled = true;
            OnHotkey(wParam.ToInt32());
        }
        return IntPtr.Zero;
    }

    /// <summary>A shortcut pressed, most likely in the game: a read's outcome shows as a tray notice.</summary>
    private async void OnHotkey(int id)
    {
        var vm = _viewModel;
        switch (id)
        {
            case ToggleHotkeyId:
                vm.ToggleTrackingCommand.Execute(null);
                break;
            case BuildHotkeyId:
                _tray.Notify("Build", await vm.Build.ReadFromGameAsync());
                break;
            case LoadoutHotkeyId:
                _tray.Notify("Build", await vm.Build.ReadFromGameAsync(toLoadout: true));
                break;
            case VendorHotkeyId:
                _tray.Notify("Vendor", await vm.Vendor.ReadFromGameAsync());
                break;
            case RollHotkeyId:
                _tray.Notify("Rolls", await vm.Rolls.ReadFromGameAsync());
                break;
        }
    }

    /// <summary>Runs the in-game overlay and the stream overlay's server while their features are on.</summary>
    private void UpdateOverlays()
    {
        var vm = _viewModel;
        if (vm.Modules.IsOn(AppModules.Overlay))
        {
            if (_overlayWindow is null)
            {
                _overlayWindow = new OverlayWindow(vm.Overlay, vm.Settings);
                _overlayWindow.Show();
            }
        }
        else if (_overlayWindow is not null)
        {
            _overlayWindow.Close();
            _overlayWindow = null;
        }

        if (!vm.Modules.IsOn(AppModules.StreamOverlay))
        {
            _streamOverlay?.Dispose();
            _streamOverlay = null;
            vm.StreamOverlayError = null;
        }
        else if (_streamOverlay?.Port != vm.Settings.StreamOverlayPort)
        {
            StartStreamOverlay();
        }
    }

    /// <summary>Serves the stream overlay's page on the port from the settings.</summary>
    private void StartStreamOverlay()
    {
        _streamOverlay?.Dispose();
        _streamOverlay = null;
        var port = _viewModel.Settings.StreamOverlayPort;
        try
        {
            _streamOverlay = new OverlayServer(StreamOverlayPage.Value, port) { LookPosted = OnLookPosted };
            _streamOverlay.Publish(_viewModel.Overlay.ToJson());
            _viewModel.StreamOverlayError = null;
            AppLog.Info($"Stream overlay on {_streamOverlay.Url}");
        }
        catch (SocketException exception)
        {
            AppLog.Warn($"The stream overlay couldn't use port {port}", exception);
            _viewModel.StreamOverlayError = $"Port {port} is taken by another program. Pick another port for the stream overlay.";
        }
    }

    /// <summary>The page's look, posted from the server's thread: kept, and sent back out, on the UI thread.</summary>
    private bool OnLookPosted(string json)
    {
        if (StreamOverlayLook.FromPage(json) is not { } look)
        {
            return false;
        }

        Dispatcher.InvokeAsync(() =>
        {
            _viewModel.SaveStreamOverlayLook(look);
            _streamOverlay?.Publish(_viewModel.Overlay.ToJson());
        });
        return true;
    }

    /// <summary>Keeps the user's Run entry in step with the setting: the app starts in the tray.</summary>
    private void KeepStartWithWindows()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (_viewModel.Settings.StartWithWindows)
            {
                key.SetValue(nameof(DormeVel), $"\"{Environment.ProcessPath}\" --background");
            }
            else
            {
                key.DeleteValue(nameof(DormeVel), throwOnMissingValue: false);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
        {
            AppLog.Warn("Couldn't update starting with Windows", exception);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
