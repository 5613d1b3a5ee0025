using DormeVel.Core.Events;
using DormeVel.Core.Regions;
using DormeVel.Core.Tracking;

namespace DormeVel.Services;

/// <summary>
/// One tracking run's counters: frames read, OCR time, numbers missed and events seen, published
/// and counted. Frames come from the capture thread, so every update takes the lock; the summary
/// goes to the log when the run ends.
/// </summary>
public sealed class TrackingMetrics
{
    private readonly object _gate = new();
    private readonly DateTimeOffset _startedAt;
    private int _frames;
    private int _misses;
    private int _seen;
    private int _published;
    private int _counted;
    private TimeSpan _ocr;

    private TrackingMetrics(DateTimeOffset startedAt) => _startedAt = startedAt;

    public static TrackingMetrics Start(DateTimeOffset now) => new(now);

    public void Frame(FrameReadEventArgs frame, IReadOnlyList<GameEvent> seen, IReadOnlyList<GameEvent> published, DateTimeOffset at)
    {
        lock (_gate)
        {
            _frames++;
            _ocr += frame.Elapsed;
            _misses += frame.Readings.Count(r => r.Region.Kind == RegionValueKind.Integer && r.Number is null);
            _seen += seen.Count;
            _published += published.Count;
        }
    }

    /// <summary>Events still buffered when the run stopped, counted without a frame.</summary>
    public void Counted(IReadOnlyList<GameEvent> events)
    {
        lock (_gate)
        {
            _counted += events.Count;
        }
    }

    public void Flush(DateTimeOffset now)
    {
        lock (_gate)
        {
            var ocr = _frames == 0 ? 0 : _ocr.TotalMilliseconds / _frames;
            AppLog.Info($"Tracking run of {now - _startedAt:hh\\:mm\\:ss}: {_frames} frame(s), {ocr:0} ms OCR a frame, " +
                        $"{_misses} number(s) missed, {_seen} event(s) seen, {_published} published, {_counted} at stop");
        }
    }
}
