using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DormeVel.Core.Vendors;

/// <summary>
/// Talks to ixvizo.gg's vendor endpoints. The base address is the site root;
/// every call carries a bearer token.
/// </summary>
public sealed class VendorApiClient
{
    /// <summary>The most items one submission carries.</summary>
    public const int MaxItems = 80;

    /// <summary>The most screenshots one submission carries.</summary>
    public const int MaxScreenshots = 10;

    /// <summary>What any one screenshot may weigh.</summary>
    public const int MaxScreenshotBytes = 8 * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // A listing with no price is a listing: null goes up as null.
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };

    private static readonly JsonSerializerOptions ErrorJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http;

    /// <summary>
    /// <paramref name="http"/> must have a <see cref="HttpClient.BaseAddress"/>
    /// (the site root).
    /// </summary>
    public VendorApiClient(HttpClient http)
    {
        // Relative paths such as "api/ocr/vendors" resolve against BaseAddress, so the client is
        // refused without one.
        if (http.BaseAddress is null)
            throw new ArgumentException("The HttpClient needs a BaseAddress (the site URL).", nameof(http));
        _http = http;
    }

    /// <summary>Which vendors this player sees, and whether a week is open.</summary>
    public async Task<VendorDirectory> GetVendorsAsync(string token, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/ocr/vendors");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await SendAsync<VendorsResponse>(request, cancellationToken);
        // Vendors lacking a slug or name are dropped rather than failing the whole list; a missing
        // array yields an empty one.
        var vendors = (response.Vendors ?? [])
            .Where(v => !string.IsNullOrWhiteSpace(v.Slug) && !string.IsNullOrWhiteSpace(v.Name))
            .Select(v => new VendorInfo(v.Slug, v.Name, v.Location, v.IsDarkZone))
            .ToArray();

        // The week is null when it is absent or its reset time does not parse; a time with no
        // offset is read as UTC. A missing status becomes "none".
        var week = response.Week is { } w
                   && DateTimeOffset.TryParse(
                       w.ResetAt, CultureInfo.InvariantCulture,
                       DateTimeStyles.AssumeUniversal, out var reset)
            ? new VendorWeek(reset, w.Status ?? "none")
            : null;

        return new VendorDirectory(week, vendors);
    }

    /// <summary>
    /// Sends a vendor's readings with their screenshots. The answer carries the
    /// submission's status (<c>pending</c> unless the server says otherwise) and
    /// <c>matched</c>, how many items it has recognised.
    /// </summary>
    public async Task<VendorSubmissionResult> SubmitAsync(
        string vendor,
        IReadOnlyList<VendorSubmissionItem> items,
        IReadOnlyList<VendorScreenshot> screenshots,
        string appVersion,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Zero items and more than MaxItems are both refused before any request is built, so an
        // empty or oversized submission never reaches the server.
        if (items.Count is > MaxItems or 0)
            throw new VendorApiException(
                "invalid_items", items.Count == 0 ? "Nothing to send yet." : $"At most {MaxItems} items at a time.");
        // These limits are checked here so the player gets the same message the server's 413 would
        // produce, without uploading the bytes first.
        if (screenshots.Count > MaxScreenshots || screenshots.Any(s => s.Data.Length > MaxScreenshotBytes))
            throw new VendorApiException("http_413", "The screenshots are too large to send.");

        using var form = Form();
        form.Add(Part(
            new StringContent(ToJson(vendor, items, appVersion), System.Text.Encoding.UTF8,
                "application/json"), "submission"));
        for (var i = 0; i < screenshots.Count; i++)
        {
            var content = new ByteArrayContent(screenshots[i].Data);
            content.Headers.ContentType = new MediaTypeHeaderValue(screenshots[i].ContentType);
            // Anything that is not image/png is named .jpg; the part's Content-Type still carries
            // the caller's value unchanged.
            var extension = screenshots[i].ContentType == "image/png" ? "png" : "jpg";
            // Part names run screenshot0, screenshot1 and so on in list order; an item's
            // Screenshot value is sent alongside it in the JSON.
            form.Add(Part(content, $"screenshot{i}", $"vendor-{i}.{extension}"));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "api/ocr/vendor-submissions") { Content = form };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await SendAsync<SubmissionResponse>(request, cancellationToken);
        // A missing status reads as pending; Items and Matched default to 0 when absent.
        return new VendorSubmissionResult(response.Id, response.Status ?? "pending", response.Items, response.Matched);
    }

    /// <summary>
    /// A multipart body with a fresh boundary and its media type written out as
    /// <c>multipart/form-data; boundary=…</c>.
    /// </summary>
    internal static MultipartFormDataContent Form()
    {
        // The Guid in "N" form is 32 hex digits with no dashes, giving a boundary that does not
        // appear in the image bytes in practice.
        var boundary = "----DormeVel" + Guid.NewGuid().ToString("N");
        // The Content-Type is set again with the boundary unquoted, replacing the header the
        // constructor writes.
        return new MultipartFormDataContent(boundary)
        {
            Headers = { ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary) },
        };
    }

    /// <summary>One piece of a multipart body: named field, optionally a file.</summary>
    internal static HttpContent Part(HttpContent content, string name, string? fileName = null)
    {
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
        {
            Name = "\"" + name + "\"",
            FileName = fileName is null ? null : "\"" + fileName + "\"",
        };
        return content;
    }

    /// <summary>
    /// <c>{"vendor": "…", "appVersion": "…", "items": [{…}]}</c>. Names are cut
    /// to 120 characters and each item keeps at most four attributes.
    /// </summary>
    public static string ToJson(string vendor, IReadOnlyList<VendorSubmissionItem> items, string appVersion)
    {
        return JsonSerializer.Serialize(new
        {
            vendor,
            appVersion = appVersion.Length > 32 ? appVersion[..32] : appVersion,
            items = items.Select(s => new
            {
                name = TruncateText(s.Item.Name, 120),
                subtitle = s.Item.Subtitle is { } sub ? TruncateText(sub, 120) : null,
                kind = s.Item.Kind switch
                {
                    VendorItemKind.Weapon => "weapon",
                    VendorItemKind.Gear => "gear",
                    VendorItemKind.Mod => "mod",
                    VendorItemKind.Other => "other",
                    _ => (string?)null,
                },
                rarity = s.Item.Rarity,
                price = s.Item.Price,
                stock = s.Item.Stock,
                core = s.Item.Core is { } core ? RollToSnapshot(core) : null,
                attributes = s.Item.Attributes.Take(4).Select(RollToSnapshot).ToArray(),
                talent = s.Item.Talent is { } talent ? TruncateText(talent, 120) : null,
                screenshot = s.Screenshot,
                detailed = s.Item.Detailed,
            }).ToArray(),
        }, Json);
    }

    internal static object RollToSnapshot(VendorRoll roll) => new
    {
        name = TruncateText(roll.Name, 120),
        value = roll.Value,
        percent = roll.Percent,
    };

    /// <summary>
    /// Cuts by UTF-16 code units, so the limit counts chars, not letters.
    /// </summary>
    internal static string TruncateText(string text, int max) =>
        text.Length <= max ? text : text[..max];

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
        where T : class
    {
        using var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw await ErrorAsync(response, cancellationToken);

        try
        {
            // Reading the body as JSON can fail on malformed or mismatched content; both failures
            // become one invalid_response error so callers handle a single exception type. A
            // literal JSON null is treated the same way.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                   ?? throw new JsonException("The answer was null.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new VendorApiException("invalid_response", "ixvizo.gg sent an answer the app doesn't understand.")
            {
                Detail = ex.Message,
            };
        }
    }

    /// <summary>
    /// ixvizo.gg names the failure in the body; what the player sees is the app's
    /// words for the status code, falling back to a generic retry message.
    /// </summary>
    private static async Task<VendorApiException> ErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ErrorResponse? body = null;
        try
        {
            // Error bodies use snake_case (error_description), unlike the camelCase used for
            // success bodies, hence the separate options.
            body = await response.Content.ReadFromJsonAsync<ErrorResponse>(ErrorJson, cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Not every non-200 answer has a body worth reading.
        }

        var status = (int)response.StatusCode;
        // With no readable body the reason falls back to http_ plus the status, e.g. a bare 502
        // gives "http_502".
        var code = body?.Error ?? $"http_{status}";
        // The player's message depends only on the status code; the server's code is kept as the
        // reason only for 400, 415, 422 and anything unlisted, and its text survives only in
        // Detail.
        var (reason, message) = status switch
        {
            401 => ("invalid_token", "You were signed out of ixvizo.gg."),
            403 or 404 => ("not_available", "Sending vendor stock isn't available for your account yet."),
            413 => ("http_413", "The screenshots are too large to send."),
            415 or 400 => (code, $"ixvizo.gg couldn't accept this (error {status})."),
            422 => (code, "ixvizo.gg couldn't use what was read. Check the items and try again."),
            429 => ("slow_down", "You've sent a lot of vendor stock today. Try again later."),
            _ => (code, $"ixvizo.gg had a problem (error {status}). Try again in a moment."),
        };

        return new VendorApiException(reason, message)
        {
            Detail = body?.ErrorDescription ?? body?.Error,
        };
    }

    private sealed record VendorsResponse(WeekResponse? Week, VendorResponse[]? Vendors);

    private sealed record WeekResponse(string? ResetAt, string? Status);

    private sealed record VendorResponse(string? Slug, string? Name, string? Location, bool IsDarkZone);

    private sealed record SubmissionResponse(long Id, string? Status, int Items, int Matched);

    private sealed record ErrorResponse(string? Error, string? ErrorDescription);
}
