using System.Diagnostics;
using DormeVel.Core.Capture;
using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Tracking;

public sealed record TrackerOptions
{
    public string ProcessName { get; init; } = "TheDivision2";

    /// <summary>How often the HUD is read.</summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan GameSearchInterval { get; init; } = TimeSpan.FromSeconds(3);
}

public sealed class TrackerStatusEventArgs(TrackerState state, string message, Exception? error = null) : EventArgs
{
    public TrackerState State { get; } = state;
    public string Message { get; } = message;
    public Exception? Error { get; } = error;
}

public sealed class FrameReadEventArgs(
    BgraImage frame, IReadOnlyList<RegionReading> readings, TimeSpan elapsed = default) : EventArgs
{
    public BgraImage Frame { get; } = frame;
    public IReadOnlyList<RegionReading> Readings { get; } = readings;

    /// <summary>How long the OCR pass took on this frame.</summary>
    public TimeSpan Elapsed { get; } = elapsed;
}

/// <summary>
/// Polls the game's window and reads its HUD regions into readings.
/// </summary>
public sealed class Tracker
{
    private readonly TrackerOptions _options;
    private readonly RegionReader _reader;
    /// <summary>
    /// Volatile, so a profile assigned from another thread is seen on the next frame without a
    /// lock.
    /// </summary>
    private volatile RegionProfile _profile;

    public Tracker(IOcrEngine ocr, TrackerOptions options)
    {
        _options = options;
        _reader = new RegionReader(ocr);
        _profile = new RegionProfile();
    }

    /// <summary>
    /// When set, the tracker reads whatever HUD the locator pins on each frame instead of a fixed
    /// <see cref="Profile"/>. Null keeps <see cref="Profile"/> in charge.
    /// </summary>
    public HudAutoLocator? AutoLocator { get; set; }

    public event EventHandler<TrackerStatusEventArgs>? StatusChanged;
    public event EventHandler<FrameReadEventArgs>? FrameRead;

    /// <summary>Raised when the locator pins a HUD, with that HUD's profile ready to use.</summary>
    public event EventHandler<HudLocatedEventArgs>? HudLocated;

    /// <summary>
    /// The layout the OCR reads today. Assigned anywhere in the process and taking effect on the
    /// next frame; this reference swap is the tracker's entire lock.
    /// </summary>
    public RegionProfile Profile
    {
        get => _profile;
        // Null is rejected so the loop can always read _profile.Regions.
        set => _profile = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Locates the game, attaches to its window, and reads frames on the configured interval until the
    /// token is cancelled. Transient frame failures (odd pixel format, momentarily unreadable frame) just
    /// get dropped instead of tearing the whole loop down; the capture itself disposes when the window
    /// closes.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        WindowCapture? capture = null;
        // The frame the last OCR pass read. An unchanged frame — the same long-lived object, until
        // the frame source publishes a new capture — costs one reference compare instead of a read.
        BgraImage? lastFrame = null;
        var hwnd = nint.Zero;
        var state = TrackerState.Stopped;

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A closed capture or a dead window handle drops the capture. The same pass
                    // then searches for the game again.
                    if (capture is not null && (capture.IsClosed || !GameWindowLocator.IsAlive(hwnd)))
                        Disconnect(ref capture, ref hwnd);

                    if (capture is null)
                    {
                        hwnd = GameWindowLocator.Find(_options.ProcessName);
                        // Find returns zero when no window matches the process name.
                        if (hwnd == 0)
                        {
                            // Raise ignores repeats of the same state, so waiting for the game
                            // reports only once and not on every search.
                            Raise(TrackerState.WaitingForGame, "Waiting for the game to start", ref state);
                            await Task.Delay(_options.GameSearchInterval, cancellationToken);
                            continue;
                        }

                        // The capture is asked for frames at half the read interval, so each read
                        // usually finds a fresh frame. The default of 1s gives 500ms.
                        capture = await WindowCapture.StartAsync(hwnd, _options.Interval / 2);
                        // Clearing lastFrame makes the first frame of a new capture always get
                        // read.
                        lastFrame = null;
                        Raise(TrackerState.Capturing, "Watching the game", ref state);
                    }

                    var frame = await capture.GetLatestFrameAsync(TimeSpan.FromSeconds(2), cancellationToken);

                    // A null frame, meaning none arrived within the 2s wait, and a repeat of the
                    // last frame are both skipped. The loop still waits its interval.
                    if (frame is not null && !ReferenceEquals(frame, lastFrame))
                    {
                        lastFrame = frame;

                        // The locator pins this frame's HUD before the read, so every reading in the
                        // pass belongs to the same layout the frame was cut from.
                        if (AutoLocator is { } locator
                            && await locator.UpdateAsync(frame, cancellationToken) is { } located)
                        {
                            _profile = located.Profile;
                            HudLocated?.Invoke(this, located);
                        }

                        var started = Stopwatch.GetTimestamp();
                        var readings = await _reader.ReadAsync(frame, _profile.Regions, cancellationToken);
                        FrameRead?.Invoke(this, new FrameReadEventArgs(
                            frame, readings, Stopwatch.GetElapsedTime(started)));
                    }

                    // A fixed cadence between reads, not completion-gated like the capture's loop.
                    await Task.Delay(_options.Interval, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any failure drops the capture and waits GameSearchInterval before trying
                    // again. The loop keeps running and only cancellation ends it.
                    Disconnect(ref capture, ref hwnd);
                    Raise(TrackerState.Error, "Lost sight of the game. Trying again…", ref state, ex);
                    await Task.Delay(_options.GameSearchInterval, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // asked to stop
        }
        finally
        {
            // Runs on every exit path, so the capture is always disposed and Stopped is reported
            // once.
            Disconnect(ref capture, ref hwnd);
            Raise(TrackerState.Stopped, "Stopped", ref state);
        }
    }

    private void Raise(TrackerState next, string? message, ref TrackerState state, Exception? error = null)
    {
        // Repeated states are dropped, except Error, which is raised on every failure so each
        // exception reaches listeners.
        if (next == state && next != TrackerState.Error)
            return;

        state = next;
        StatusChanged?.Invoke(this, new TrackerStatusEventArgs(next, message, error));
    }

    private static void Disconnect(ref WindowCapture? capture, ref nint hwnd)
    {
        capture?.Dispose();
        capture = null;
        hwnd = 0;
    }
}
