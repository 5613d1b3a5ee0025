namespace DormeVel.Services;

using System.ComponentModel;
using System.Diagnostics;
using DormeVel.Core.Events;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;
using DormeVel.Core.Tracking;
using DormeVel.ViewModels;

/// <summary>Owns one background tracking run: OCR -> events -> chat filter -> callback.</summary>
/// <remarks>
/// The callback runs on the capture thread; marshalling onto the UI thread is the caller's job.
/// </remarks>
public sealed class CapturePipeline
{
    /// <summary>Lowered while capturing so the app yields the CPU to the game. Reset when capture stops.</summary>
    static void SetPriority(ProcessPriorityClass priority)
    {
        // Changing priority can fail under restricted rights; capture carries on at the current
        // priority.
        try
        {
            using var process = Process.GetCurrentProcess();
            process.PriorityClass = priority;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppLog.Warn($"Setting the app's priority to {priority} failed", ex);
        }
    }

    /// <summary>The status of each capture, with the failure's detail attached when there is one.</summary>
    public event EventHandler<TrackerStatusEventArgs>? StatusChanged;

    /// <summary>A finished read with its events. Raised on the capture thread, like every callback
    /// here; marshalling is the caller's job.</summary>
    public event EventHandler<FrameProcessedEventArgs>? FrameProcessed;
    public event EventHandler<string>? AgentNameFound;
    /// <summary>A status line for the player, such as where the screen areas were found.</summary>
    public event EventHandler<string>? Noted;

    Tracker? _tracker;
    IOcrEngine? _ocr;
    EventDetector? _eventDetector;
    ChatOwnerFilter? _chatFilter;
    CancellationTokenSource? _runCts;
    Task? _runTask;
    bool _autoLocate;
    RegionProfile _profile = new ();

    public bool IsRunning => _tracker is not null;
    /// <summary>The screen regions to read; assigning rebinds a live run.</summary>
    public RegionProfile Profile
    {
        get => _profile;
        set
        {
            _profile = value;
            // A live tracker takes the new regions at once, and the locator is rebuilt around
            // them.
            if (_tracker is not null) { _tracker.Profile = value; UseAutoLocator(_tracker); }
        }
    }

    public bool AutoLocate
    {
        get => _autoLocate;
        set
        {
            // Unchanged values return early so the locator isn't rebuilt needlessly.
            if (value == _autoLocate) { return; }
            _autoLocate = value;
            if (_tracker is not null) { UseAutoLocator(_tracker); }
        }
    }

    /// <summary>Starts capturing. Returns an error message if OCR can't be set up.</summary>
    public string? Start(AppSettings settings)
    {
        // A second Start while running is a no-op and reports no error.
        if (IsRunning) { return null; }

        IOcrEngine ocr;
        try { ocr = WindowsOcrEngine.Create(settings.OcrLanguage); }
        catch (Exception ex)
        {
            AppLog.Error($"OCR language {settings.OcrLanguage} unavailable", ex);
            return ex.Message;
        }
        var tracker = new Tracker(ocr, new TrackerOptions
        {
            ProcessName = settings.ProcessName,
            Interval = TimeSpan.FromMilliseconds(Math.Max(100, settings.IntervalMs)),
        })
        {
            Profile = _profile,
        };
        tracker.StatusChanged += (_, e) =>
        {
            if (e.Error is not null) { AppLog.Warn("Capture failed", e.Error); }
            StatusChanged?.Invoke(this, e);
        };
        tracker.FrameRead += OnFrameRead;

        _ocr = ocr;
        UseAutoLocator(tracker);
        _eventDetector = new EventDetector();
        _chatFilter = new ChatOwnerFilter(settings.AgentName);
        _chatFilter.AgentNameFound += OnAgentNameFound;

        _runCts = new CancellationTokenSource();
        // The token is read when the lambda runs; StopAsync awaits the task before it disposes the
        // source.
        _runTask = Task.Run(() => tracker.RunAsync(_runCts.Token));
        _tracker = tracker;
        // Lowered only once the run has started; StopAsync restores Normal.
        SetPriority(ProcessPriorityClass.BelowNormal);
        return null;
    }

    /// <summary>Stops the capture loop and returns any pending chat lines as events.</summary>
    public async Task<IReadOnlyList<GameEvent>> StopAsync()
    {
        if (_runCts is null) { return []; }
        // Cancel first, then await the loop, so no FrameRead can arrive after the detector and
        // filter are cleared.
        await _runCts.CancelAsync();
        if (_runTask is not null) { await _runTask; }
        _runCts.Dispose();
        _runCts = null;
        _runTask = null;

        if (_tracker is not null)
        {
            // Detaching keeps a stopped tracker from calling back into a later run's state.
            _tracker.FrameRead -= OnFrameRead;
            _tracker.HudLocated -= OnHudLocated;
        }
        _tracker = null;

        _ocr = null;
        _eventDetector = null;

        IReadOnlyList<GameEvent> pending = [];
        if (_chatFilter is { } filter)
        {
            // Flushed after the loop has ended, so no new lines can reach the filter while it
            // drains.
            pending = filter.Flush();
            filter.AgentNameFound -= OnAgentNameFound;
            _chatFilter = null;
        }
        SetPriority(ProcessPriorityClass.Normal);
        return pending;
    }

    void OnFrameRead(object? sender, FrameReadEventArgs e)
    {
        var now = DateTimeOffset.Now;
        // Null-conditional because a read can race with StopAsync clearing the detector.
        var all = _eventDetector?.Process(e.Readings, now) ?? [];
        // Empty reads skip the filter, and the filter is not handed empty lists.
        var published = all.Count > 0 && _chatFilter is { } filter ? filter.Filter(all) : all;
        FrameProcessed?.Invoke(this, new FrameProcessedEventArgs(e, all, published, now));
    }

    void OnAgentNameFound(object? sender, string name) => AgentNameFound?.Invoke(this, name);

    void UseAutoLocator(Tracker tracker)
    {
        // Removed first so repeated calls never attach the handler twice.
        tracker.HudLocated -= OnHudLocated;
        // Going back to manual runs on the regions set here, not whatever the locator found.
        if (tracker.AutoLocator is not null) { tracker.Profile = _profile; }
        tracker.AutoLocator = null;
        // With no OCR engine yet (before Start) only the manual profile is used.
        if (!_autoLocate || _ocr is null) { return; }

        tracker.AutoLocator = new HudAutoLocator(_ocr, _profile);
        tracker.HudLocated += OnHudLocated;
        AppLog.Info("Finding screen areas automatically");
    }

    void OnHudLocated(object? sender, HudLocatedEventArgs e)
    {
        var line = $"Screen areas: {e.Summary}";
        AppLog.Info(line);
        Noted?.Invoke(this, line);
    }
}
