namespace DormeVel.Services;

using System.Text.Json;
using DormeVel.Core.Events;

/// <summary>How the stream overlay page lays itself out, as the page reports it.</summary>
public sealed record StreamOverlayLook
{
    /// <summary>
    /// Defaults apply to any field the page leaves out.
    /// </summary>
    public double Scale { get; init; } = 1;
    public bool Stats { get; init; } = true;
    public int Events { get; init; } = 5;

    public bool Compact { get; init; }
    /// <summary>The panel's position as a fraction of the screen.</summary>
    public double X { get; init; }
    public double Y { get; init; }

    static readonly JsonSerializerOptions PageJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>The look the page sent, with everything held to a size the page was tested
    /// at, or <see langword="null"/> so the caller keeps what it was showing.</summary>
    /// <remarks>Missing fields default, and ones the page doesn't know are dropped instead of failing
    /// the whole message.</remarks>
    public static StreamOverlayLook? FromPage(string json)
    {
        StreamOverlayLook? look;
        try { look = JsonSerializer.Deserialize<StreamOverlayLook>(json, PageJson); }
        catch (JsonException) { return null; }
        // Infinite or NaN scale and position are rejected outright rather than clamped, so a bad
        // message leaves the current look in place.
        if (look is null || !double.IsFinite(look.Scale) || !double.IsFinite(look.X) || !double.IsFinite(look.Y)) { return null; }
        // Each value is held to a tested range, e.g. Scale 3.5 becomes 2.0, Events -1 becomes 0, X
        // 1.2 becomes 1.
        return look with
        {
            Scale = Math.Clamp(look.Scale, 0.5, 2.0),
            Events = Math.Clamp(look.Events, 0, 10),
            X = Math.Clamp(look.X, 0, 1),
            Y = Math.Clamp(look.Y, 0, 1),
        };
    }
}

/// <summary>A read's new events, with what was on screen, for anything mirroring them out (the
/// stream overlay).</summary>
public sealed class FrameProcessedEventArgs(
    DormeVel.Core.Tracking.FrameReadEventArgs frame,
    IReadOnlyList<GameEvent> seen,
    IReadOnlyList<GameEvent> events,
    DateTimeOffset at) : EventArgs
{
    /// <summary>The reading being published.</summary>
    public DormeVel.Core.Tracking.FrameReadEventArgs Frame { get; } = frame;
    /// <summary>Before the chat filter: every event detected in the read.</summary>
    public IReadOnlyList<GameEvent> Seen { get; } = seen;
    /// <summary>After it: what was published.</summary>
    public IReadOnlyList<GameEvent> Events { get; } = events;
    /// <summary>
    /// One timestamp for the whole read; the detector was given the same value, so events and
    /// publication agree.
    /// </summary>
    public DateTimeOffset At { get; } = at;
}
