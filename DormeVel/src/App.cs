using DormeVel.Core.Account;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Sessions;
using DormeVel.Core.Vendors;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using DormeVel.Core;
using DormeVel.Services;
using DormeVel.ViewModels;

namespace DormeVel;

/// <summary>
/// The WPF entry point; contains the single-instance logic and app startup.
/// </summary>
public partial class App : Application
{
    internal static SingleInstance Instance { get; set; }

    /// <summary>
    /// Handles the application's startup phase.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Handlers are attached before settings load, so failures in any later startup step still
        // reach the log.
        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Error("Unhandled exception on the UI thread", args.Exception);
            CrashReporting.Capture(args.Exception);
        };
        // ExceptionObject is not always an Exception, so the cast can pass null to the logger.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => AppLog.Error("Unhandled exception", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => AppLog.Warn("Unobserved task exception", args.Exception);

        // This keeps at most seven days and one gibibyte (1024 × 1024 × 1024 bytes) of logs.
        AppLog.Prune(TimeSpan.FromDays(7), 1024L * 1024 * 1024);

        AppSettings settings;
        try
        {
            settings = AppSettings.LoadOrCreate(AppPaths.SettingsFile);
        }
        catch (Exception ex)
        {
            AppLog.Error($"Could not read {AppPaths.SettingsFile}", ex);
            MessageBox.Show("Your settings couldn't be read, so IXVIZO.gg Intel is starting with the default settings. You can set them again on the Settings page.", "IXVIZO.gg Intel", MessageBoxButton.OK, MessageBoxImage.Warning);
            settings = new AppSettings();
        }

        // The update service is created before the site is resolved because its CurrentVersion
        // goes into the startup log line and the User-Agent header; a null version is shown as
        // "dev".
        var updates = new UpdateService(UpdateService.BuildUpdateUrl, settings.UpdateChannel);

        // Decide which site this build talks to before anything reads or writes the account.
        var site = await SiteResolver.ResolveAsync();

        AppLog.Info($"IXVIZO.gg Intel {updates.CurrentVersion ?? "dev"} starting on {Environment.OSVersion.VersionString}; site {site.Site}" + (e.Args.Length > 0 ? $"; args {string.Join(' ', e.Args)}" : ""));

        var account = CreateAccount(site, updates.CurrentVersion);
        var vm = new MainViewModel(Dispatcher, settings, updates, account);

        // Kick off the session restore now, in the background, so it's usually
        // already done by the time the Account panel is actually opened.
        account.InitializeAsync();

        var background = Array.Exists(e.Args, a => string.Equals(a, "--background"));

        // The updates page only exists once the window is shown, so a background launch does its
        // update run quietly here; manual updates run on the updates page.
        if (background && await updates.UpdateSilentlyAsync(["--background"]))
        {
            Shutdown();
            return;
        }

        // A background launch with an account sign-in in progress keeps the window hidden and
        // skips the agent name offer, so the sign-in can finish without showing UI.
        var proceedPending = background && account.IsProceeding;
        var window = new MainWindow(vm, proceedPending);
        MainWindow = window;
        if (Instance != null)
        {
            Instance.ShowRequested += (_, _) => Dispatcher.BeginInvoke(window.ShowFromTray);
        }
        // This is set only after MainWindow is assigned, so closing the window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        if (proceedPending)
        {
            // Create the native window without displaying it.
            new WindowInteropHelper(window).EnsureHandle();
        }
        else
        {
            window.Show();
        }

        // The update check runs only for a foreground launch; a background launch already had its
        // quiet update run above and goes straight on to tracking.
        if (!background && updates.IsEnabled)
        {
            var closed = false;
            window.Closed += (_, _) => closed = true;

            // A false result shuts the app down. If the user closed the window while the check was
            // pending, the Closed flag below stops initialization of a view model whose window is
            // gone.
            if (!await window.StartScreen.CheckForUpdateAsync(updates))
            {
                Shutdown();
                return;
            }
            if (closed)
            {
                return;
            }
        }

        vm.Initialize();
        if (settings.TrackOnLaunch)
        {
            vm.StartWhenReady();
        }
        if (!proceedPending)
        {
            // Let the initial render land before offering the detected agent name.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, vm.OfferDetectedAgentName);
        }
    }

    private static AccountViewModel CreateAccount(SiteChoice site, string version)
    {
        var handler = new TokenUpgradeHandler(site.Site) { InnerHandler = new HttpClientHandler() };
        var http = new HttpClient(handler) { BaseAddress = site.Site, Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(nameof(DormeVel), version ?? "dev"));

        var account = new AccountViewModel(
            new DeviceAuthClient(http),
            new TokenStore(site.Site),
            new SessionApiClient(http),
            new BuildApiClient(http),
            new VendorApiClient(http)
        )
        {
            SiteNote = site.Note
        };
        // This is wired after the account exists, because the handler is built first and handed to
        // the HttpClient.
        handler.TokenUpgraded += account.OnTokenUpgraded;

        return account;
    }
}
