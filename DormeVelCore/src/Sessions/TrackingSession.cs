using System.Text.Json.Serialization;
using DormeVel.Core.Events;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Sessions;

/// <summary>One line on a session's graph: a time axis in seconds from the start and a value on the other.</summary>
/// <param name="OffsetSeconds">Seconds elapsed since the session began.</param>
/// <param name="Value">A whole number: an amount of currency, or a percentage.</param>
/// <remarks>
/// A sample serialises as a two-element array rather than an object, which halves the bytes,
/// and is written to a tenth of a second: a gain graph does not earn more from being drawn at
/// millisecond detail.
/// </remarks>
[JsonConverter(typeof(SessionSampleConverter))]
public readonly record struct SessionSample(double OffsetSeconds, long Value);

internal sealed class SessionSampleConverter : JsonConverter<SessionSample>
{
    public override SessionSample Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Only the array form is accepted; an object shape written by the default serialiser fails
        // here rather than reading as zeros.
        if (reader.TokenType != System.Text.Json.JsonTokenType.StartArray)
            throw new System.Text.Json.JsonException("A session sample is an array [offsetSeconds, value].");
        // Each Read steps onto the next token, so the offset must be the first element and the
        // value the second.
        reader.Read();
        double offset = reader.GetDouble();
        reader.Read();
        long value = reader.GetInt64();
        // A third element is rejected, not skipped, so a longer array never reads as a sample.
        reader.Read();
        if (reader.TokenType != System.Text.Json.JsonTokenType.EndArray)
            throw new System.Text.Json.JsonException("A session sample has two elements.");
        return new SessionSample(offset, value);
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, SessionSample value,
        System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        // Rounding to one decimal means an offset of 12.345 is stored as 12.3 and reads back as
        // that.
        writer.WriteNumberValue(System.Math.Round(value.OffsetSeconds, 1));
        // Written as a whole number, so it round-trips through GetInt64 without loss.
        writer.WriteNumberValue(value.Value);
        writer.WriteEndArray();
    }
}

/// <summary>A moment in a session: a feed event, placed in seconds from the start.</summary>
/// <param name="Kind">What kind of event it was.</param>
/// <param name="Name">What happened, for example "Credits" or an item's name.</param>
/// <param name="Amount">The amount involved, when known.</param>
/// <param name="Junk">True when the item isn't in the catalog.</param>
/// <param name="Agent">Who received it, for a chat line.</param>
public sealed record SessionEvent(
    double OffsetSeconds, GameEventKind Kind, string Name, long? Amount = null, bool Junk = false, string? Agent = null);

/// <summary>
/// One activity period recorded on this PC, pushed to the account so it appears on the
/// web: a record of how the time went.
/// </summary>
public sealed record TrackingSession
{
    /// <summary>
    /// Identifies the session across saves and uploads.
    /// </summary>
    public Guid Id { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset EndedAt { get; init; }
    public string AppVersion { get; init; } = "";

    /// <summary>One entry per tracked stat: Instance Enhancement, Modder's Sensibility, Credits.</summary>
    public IReadOnlyList<RegionSessionStats> Regions { get; init; } = [];

    /// <summary>Activations and gains recorded while the session ran.</summary>
    public IReadOnlyList<SessionEvent> Events { get; init; } = [];

    /// <summary>
    /// Stays null until an upload succeeds, which keeps AwaitsAccount true for sessions recorded
    /// while signed in.
    /// </summary>
    public DateTimeOffset? SyncedAt { get; init; }
    public string? SyncError { get; init; }

    /// <summary>True when the account was signed in as this ran.</summary>
    public bool SignedIn { get; init; }

    /// <summary>Recorded while signed in, and not yet uploaded to the account.</summary>
    [JsonIgnore]
    public bool AwaitsAccount => SignedIn && SyncedAt == null;

    /// <summary>
    /// Not serialised; it follows from the two stored times, so it never drifts from them.
    /// </summary>
    [JsonIgnore]
    public TimeSpan Duration => EndedAt - StartedAt;

    /// <summary>
    /// What a region gained per hour.
    /// </summary>
    /// <returns>
    /// Nothing where the region has no gain on record, or where the session is shorter
    /// than a minute and too short to divide by honestly.
    /// </returns>
    public double? PerHour(RegionSessionStats region)
        => region.Gained is long gained && Duration >= System.TimeSpan.FromMinutes(1)
            ? gained / Duration.TotalHours
            : null;

    /// <summary>True when the session recorded any event, or any region read or changed.</summary>
    [JsonIgnore]
    public bool HasData => Events.Count > 0 || Regions.Any(r => r.First != null || r.Changes > 0);
}

/// <summary>One HUD value over a session.</summary>
/// <param name="First">The first value read; null when the region never read.</param>
/// <param name="Capped">True when samples were dropped to keep the session small.</param>
/// <param name="Gained">What the value rose by over the session; null without a gain.</param>
public sealed record RegionSessionStats(
    string Name, RegionValueKind Kind, long? First, long? Last, long? Min, long? Max, int Changes,
    IReadOnlyList<SessionSample> Samples, bool Capped = false, long? Gained = null);
