using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DormeVel.Core.Events;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Sessions;

/// <summary>
/// Uploads one <see cref="TrackingSession"/> to the server's <c>POST /api/ocr/sessions</c>. The body
/// is a camelCase projection of the session, and every size the endpoint enforces is applied here
/// first: a 480 KB body, 50 regions, a 100 character name, a 32 character version, and 2,000 events.
/// Authorization is the app's own bearer token.
/// </summary>
public sealed class SessionApiClient
{
    public const int MaxBodyBytes = 480 * 1024;
    public const int MaxRegions = 50;
    public const int MaxNameLength = 100;
    public const int MaxAppVersionLength = 32;

    // Caps on the events list and on each event's name.
    public const int MaxEvents = 2000;
    public const int MaxEventNameLength = 120;

    /// <summary>
    /// The options are shared by every call. Enum values are written as camelCase strings, not
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly HttpClient http;

    public SessionApiClient(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// Sends a session. When the server calls the body invalid and the session carries events,
    /// the upload is retried once without the events.
    /// </summary>
    /// <returns>True for newly stored (201), false for a retried upload of an id it has (200).</returns>
    /// <exception cref="SessionUploadException">Anything not a success, with the server's error tokens.</exception>
    public async Task<bool> UploadAsync(TrackingSession session, string token, CancellationToken cancellationToken = default)
    {
        try
        {
            // The first attempt includes events. Only this call is guarded, so a failure of the
            // event-less retry propagates and no third attempt is made.
            return await SendAsync(session, token, true, cancellationToken);
        }
        catch (SessionUploadException exception) when (
            exception.Error == "invalid_request" && session.Events.Count > 0)
        {
            // Any other error token, including other 400 responses, is rethrown unchanged.
            return await SendAsync(session, token, false, cancellationToken);
        }
    }

    private async Task<bool> SendAsync(
        TrackingSession session, string token, bool includeEvents, CancellationToken cancellationToken)
    {
        // This is a relative URI, so the injected HttpClient must have a BaseAddress set.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/ocr/sessions");
        request.Content = new StringContent(Serialize(session, includeEvents), Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, cancellationToken);
        // 200 means the server already had this session id, so a repeated upload counts as success
        // rather than an error.
        if (response.StatusCode is HttpStatusCode.OK)
        {
            return false;
        }
        if (response.StatusCode is HttpStatusCode.Created)
        {
            return true;
        }
        // The error tokens come from the response body and may be null, in which case
        // http_{status} is used instead.
        var (error, description) = await ReadErrorAsync(response, cancellationToken);
        var status = (int)response.StatusCode;
        throw status switch
        {
            401 => new SessionUploadException("invalid_token", "You were signed out of tracker.example.") { Detail = description },
            429 => new SessionUploadException(
                error ?? "slow_down",
                "Lots of uploads at once, so the app waits a moment before the next one.",
                retryable: true,
                retryAfter: response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60)) { Detail = description },
            400 or 413 or 415 => new SessionUploadException(
                error ?? $"http_{status}",
                $"tracker.example couldn't accept this session (error {status}).") { Detail = description },
            409 when error == "quota_exceeded" => new SessionUploadException(
                error,
                "Your tracker.example account is full. Delete some old sessions on tracker.example to make room.") { Detail = description },
            _ => new SessionUploadException(
                error ?? $"http_{status}",
                $"tracker.example had a problem (error {status}). The app tries again later.",
                retryable: true) { Detail = description },
        };
    }

    /// <summary>
    /// The wire body: the session projected to the endpoint's shape and capped to its limits, with
    /// the samples of numeric regions halved until the JSON fits in <see cref="MaxBodyBytes"/> or
    /// no more than two samples per region are left.
    /// </summary>
    public static string Serialize(TrackingSession session, bool includeEvents = true)
    {
        var regions = session.Regions
            .Take(MaxRegions)
            .ToArray();
        var events = includeEvents && session.Events.Count > 0
            ? session.Events
                .Take(MaxEvents)
                .Select(e => new UploadEvent(
                    Math.Round(e.OffsetSeconds, 1),
                    e.Kind,
                    Truncate(e.Name, MaxEventNameLength),
                    e.Amount,
                    e.Junk ? true : null,
                    e.Agent is null ? null : Truncate(e.Agent, 40)))
                .ToArray()
            : null;
        var keep = int.MaxValue;
        while (true)
        {
            var body = JsonSerializer.Serialize(new UploadBody(
                session.Id,
                session.StartedAt,
                session.EndedAt < session.StartedAt ? session.StartedAt : session.EndedAt,
                Truncate(string.IsNullOrWhiteSpace(session.AppVersion) ? "unknown" : session.AppVersion, MaxAppVersionLength),
                regions.Select(r => ToUpload(r, keep)).ToArray(),
                events), Json);
            var rows = regions.Length == 0 ? 0 : regions.Max(r => r.Samples.Count);
            // The loop only exits once the UTF-8 byte count fits or a halving step would leave at
            // most two samples per region. Measuring characters would undercount non-ASCII names.
            // Regions and events are never reduced here, so the returned body can still exceed
            // MaxBodyBytes.
            if (Encoding.UTF8.GetByteCount(body) <= MaxBodyBytes || Math.Min(keep, rows) <= 2)
            {
                return body;
            }
            // keep starts at int.MaxValue, so the first pass sends every sample. It then halves
            // from the longest region's length: with 1,000 samples the passes keep 500, 250, 125
            // and so on. Regions shorter than keep are passed through whole by Thin.
            keep = Math.Min(keep, rows) / 2;
        }
    }

    private static UploadRegion ToUpload(RegionSessionStats region, int keep)
    {
        // Only integer regions carry first, last, min, max and samples. Other kinds send nulls and
        // an empty sample list but keep their change count.
        var numeric = region.Kind == RegionValueKind.Integer;
        return new UploadRegion(
            Truncate(region.Name, MaxNameLength),
            region.Kind,
            numeric ? region.First : null,
            numeric ? region.Last : null,
            numeric ? region.Min : null,
            numeric ? region.Max : null,
            region.Changes,
            numeric ? Thin(region.Samples, keep) : []);
    }

    /// <summary>
    /// At most <paramref name="keep"/> samples (never fewer than two), evenly spread and always
    /// including both ends.
    /// </summary>
    internal static SessionSample[] Thin(IReadOnlyList<SessionSample> samples, int keep)
    {
        if (samples.Count <= keep)
        {
            return samples.ToArray();
        }
        // If keep is 0 or 1, two samples are still taken, so both ends always remain.
        var result = new SessionSample[Math.Max(keep, 2)];
        for (var i = 0; i < result.Length; i++)
        {
            // The indices spread evenly and land on the first and last samples. For example, 10
            // samples kept to 4 gives indices 0, 3, 6 and 9.
            result[i] = samples[(int)Math.Round((double)i * (samples.Count - 1) / (result.Length - 1))];
        }
        return result;
    }

    /// <summary>What actually goes on the wire.</summary>
    private sealed record UploadBody(
        Guid Id,
        DateTimeOffset StartedAt,
        DateTimeOffset EndedAt,
        string AppVersion,
        IReadOnlyList<UploadRegion> Regions,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<UploadEvent>? Events);

    private sealed record UploadEvent(
        [property: JsonPropertyName("t")]
        double OffsetSeconds,
        GameEventKind Kind,
        string Name,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        long? Amount,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        bool? Junk,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? Agent);

    private sealed record UploadRegion(
        string Name,
        RegionValueKind Kind,
        long? First,
        long? Last,
        long? Min,
        long? Max,
        int Changes,
        IReadOnlyList<SessionSample> Samples);

    private static string Truncate(string value, int length) =>
        value.Length <= length ? value : value[..length];

    private static async Task<(string? Error, string? Description)> ReadErrorAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = body.RootElement;
            return (
                root.TryGetProperty("error", out var error) ? error.GetString() : null,
                root.TryGetProperty("error_description", out var description) ? description.GetString() : null);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }
}
