using System.Reflection;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace DormeVel.Services;

/// <summary>
/// An available update: the version, and Velopack's handle on it so we can download and apply it.
/// </summary>
public sealed record AvailableUpdate(string Version, UpdateInfo? Info);

/// <summary>
/// Wraps Velopack's update manager. Updates are pulled from the feed URL the build embedded.
///
/// Disabled unless there is a feed URL and the app is running from an install (or simulating).
/// </summary>
public sealed class UpdateService
{
    // One manager per channel: switching channels builds a new manager (see UseChannel).
    public const string StableChannelName = "win";
    public const string ExperimentalChannelName = "experimental";

    private readonly string? _updateUrl;
    private readonly bool _simulate;
    private UpdateManager? _manager;

    public UpdateService(string? updateUrl, UpdateChannel? channel = null, bool simulate = false)
    {
        // Blank or whitespace URLs count as none, which leaves the manager null and updates
        // disabled.
        _updateUrl = string.IsNullOrWhiteSpace(updateUrl) ? null : updateUrl;
        _simulate = simulate;
        UseChannel(channel);
    }

    /// <summary>
    /// Switch channels by building a new manager for the selected channel.
    /// </summary>
    public void UseChannel(UpdateChannel? channel)
    {
        var installed = InstalledChannel;
        // An explicit choice wins, then the running build's channel, then stable.
        Channel = channel ?? installed ?? UpdateChannel.Stable;
        // Channel is still recorded with no feed, so the setting survives even though updates stay
        // off.
        if (_updateUrl is null) return;

        // A channel other than the installed one is a move between channels, not a forward upgrade,
        // so a lower version has to be allowed.
        var allowDowngrade = installed is { } installedChannel && installedChannel != Channel;
        _manager = new UpdateManager(_updateUrl, new UpdateOptions
        {
            ExplicitChannel = Channel == UpdateChannel.Experimental
                ? ExperimentalChannelName
                : StableChannelName,
            AllowVersionDowngrade = allowDowngrade,
        });
    }

    /// <summary>
    /// Simulation enables the flow even when not installed or when no feed URL is set.
    /// </summary>
    public bool IsEnabled => _simulate || _manager?.IsInstalled == true;
    public bool IsSimulated => _simulate;
    public string? CurrentVersion => _manager?.CurrentVersion?.ToString();

    /// <summary>
    /// The channel of the build actually running, as Velopack's locator reports it. Null when unknown.
    /// </summary>
    public static UpdateChannel? InstalledChannel
    {
        get
        {
            var channel = VelopackLocator.IsCurrentSet ? VelopackLocator.Current.Channel : null;
            // Any non-empty channel other than the experimental name, including the stable name,
            // maps to Stable.
            return string.IsNullOrEmpty(channel) ? null :
                channel == ExperimentalChannelName ? UpdateChannel.Experimental : UpdateChannel.Stable;
        }
    }

    /// <summary>The channel this instance is on.</summary>
    public UpdateChannel Channel { get; private set; } = UpdateChannel.Stable;

    /// <summary>
    /// Null when the build embedded no UpdateUrl metadata.
    /// </summary>
    public static string? BuildUpdateUrl => typeof(UpdateService).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "UpdateUrl")?.Value;

    /// <summary>
    /// True when this process was launched by the updater after an applied update.
    /// </summary>
    public static bool StartedByUpdater { get; set; }

    /// <summary>
    /// True when this process was launched by the updater but an update is still pending a restart,
    /// so the install did not go through and should not be retried at this launch.
    /// </summary>
    public bool InstallJustFailed => !_simulate && StartedByUpdater && PendingRestart is not null;

    /// <summary>
    /// An update of this channel that is already on disk but not applied yet. Null otherwise.
    /// </summary>
    public AvailableUpdate? PendingRestart
    {
        get
        {
            if (_manager?.IsInstalled != true) return null;
            var pending = _manager.UpdatePendingRestart;
            // A pending package from the other channel is ignored, so switching channels does not
            // apply it.
            return pending is not null && IsOfChannel(pending.Version.ToString())
                ? new AvailableUpdate(pending.Version.ToString(), null)
                : null;
        }
    }

    /// <summary>Asks the configured feed if a newer build exists. Null when up to date (or disabled).</summary>
    public async Task<AvailableUpdate?> CheckAsync()
    {
        // Simulation offers a fake version so the whole flow can be run without a feed.
        if (_simulate)
        {
            // The delay imitates a network check.
            await Task.Delay(1200);
            return new AvailableUpdate("0.2.0", null);
        }

        if (!IsEnabled) return null;
        var info = await _manager!.CheckForUpdatesAsync();
        // Info is kept so the download and apply steps have Velopack's release handle.
        return info is null ? null : new AvailableUpdate(info.TargetFullRelease.Version.ToString(), info);
    }

    /// <summary>Downloads the update's packages, reporting 0-100.</summary>
    public async Task DownloadAsync(AvailableUpdate update, Action<int> progress, CancellationToken cancellationToken = default)
    {
        if (_simulate)
        {
            // Reports 0, 2, ... 100: 51 steps at 45 ms, about 2.3 s in all.
            for (var percent = 0; percent <= 100; percent += 2)
            {
                progress(percent);
                await Task.Delay(45, cancellationToken);
            }
            return;
        }
        // Update must come from CheckAsync; a null Info here throws.
        await _manager!.DownloadUpdatesAsync(update.Info!, progress, cancellationToken);
    }

    /// <summary>
    /// Waits for the process to exit, applies the update, and relaunches onto the new version
    /// (Velopack owns the restart). Returns false when simulated.
    /// </summary>
    public bool ApplyAndRestart(AvailableUpdate update, string[]? restartArgs = null)
    {
        if (_simulate) return false;
        // Velopack owns the restart from here; the caller should let the process exit.
        _manager!.WaitExitThenApplyUpdates(update.Info?.TargetFullRelease, silent: true, restart: true, restartArgs: restartArgs);
        return true;
    }

    /// <summary>
    /// Looks for an update and downloads it in the background.
    /// <paramref name="ready"/> is a version already downloaded and waiting for a restart (null when
    /// there isn't one); a recheck that only finds that same build does nothing.
    /// Null when up to date, disabled — or when what it found is already <paramref name="ready"/>.
    /// </summary>
    public async Task<AvailableUpdate?> DownloadInBackgroundAsync(
        string? ready, Action<AvailableUpdate>? downloading = null, CancellationToken cancellationToken = default)
    {
        if (_simulate)
        {
            await Task.Delay(1200, cancellationToken);
            // A second simulated run finds only the ready version and reports nothing new.
            return ready is null ? new AvailableUpdate("0.2.0", null) : null;
        }
        if (!IsEnabled) return null;
        AvailableUpdate? update;
        try
        {
            update = await CheckAsync();
        }
        catch (Exception) when (ready is null && PendingRestart is { } pending)
        {
            // The check failed, but an update is already waiting for a restart: report that one.
            return pending;
        }

        // Matching the ready version avoids downloading the same build twice.
        if (update is null || update.Version == ready) return null;
        downloading?.Invoke(update);
        // Progress is discarded; only the callback before the download tells the caller that work
        // started.
        await DownloadAsync(update, _ => { }, cancellationToken);
        return update;
    }

    /// <summary>
    /// Installs a downloaded update once this process exits, without relaunching.
    /// The caller needs this process to exit promptly afterwards.
    /// </summary>
    public void ApplyOnExit(AvailableUpdate update)
    {
        // Does nothing when not installed, because then there is nothing to apply onto.
        if (_simulate || _manager?.IsInstalled != true) return;
        _manager.WaitExitThenApplyUpdates(update.Info?.TargetFullRelease, silent: true, restart: false);
    }

    /// <summary>
    /// Applies an update already pending a restart, or finds one on the feed, downloads it and
    /// applies it, relaunching onto the new version. False when nothing was applied.
    /// </summary>
    public async Task<bool> UpdateSilentlyAsync(string[] restartArgs)
    {
        if (_simulate || !IsEnabled) return false;

        // Don't retry an install that already failed — see InstallJustFailed.
        if (InstallJustFailed)
        {
            AppLog.Warn($"Installing {PendingRestart!.Version} failed; not trying again at this launch");
            return false;
        }
        try
        {
            // A package already on disk is applied before checking the feed.
            var update = PendingRestart ?? await CheckAsync().WaitAsync(TimeSpan.FromSeconds(15));
            if (update is null) return false;
            // A pending package has no Info and is already on disk, so the download is skipped.
            if (update.Info is not null)
                await DownloadAsync(update, _ => { });
            // Returns true only after the apply was handed off with a restart.
            return ApplyAndRestart(update, restartArgs);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Background update failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Experimental versions carry a pre-release suffix ("0.1.27-experimental"); stable ones don't.
    /// </summary>
    private bool IsOfChannel(string version) => version.Contains('-') == (Channel == UpdateChannel.Experimental);
}
