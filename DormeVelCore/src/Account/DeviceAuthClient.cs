using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DormeVel.Core.Account;

/// <summary>
/// Talks to the site's device-code endpoints for the desktop OCR app. Holds no
/// tokens itself — callers get the bearer string back and own its lifetime.
/// </summary>
public sealed class DeviceAuthClient
{
    public const string ClientId = "ixvizo-ocr";

    private const string GrantType = "urn:ietf:params:oauth:grant-type:device_code";

    // slow_down grows the interval by five seconds, per RFC 8628.
    private static readonly TimeSpan SlowDownStep = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Snake-case lower maps both outgoing anonymous members and response records, e.g. clientId to
    /// client_id and ExpiresIn to expires_in.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <param name="http">Needs a BaseAddress; the site is the only origin called.</param>
    public DeviceAuthClient(HttpClient http, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        if (http.BaseAddress is null)
        {
            throw new ArgumentException("The HttpClient needs a BaseAddress (the site URL).", nameof(http));
        }

        _http = http;
        // The delay is injectable so polling can run without real waiting.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>The site the tokens are issued by; shown in the UI.</summary>
    public Uri Site => _http.BaseAddress!;

    /// <summary>Step 1: ask for a code to show the user.</summary>
    public async Task<DeviceCode> RequestCodeAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync(
            "api/auth/device/code",
            new { clientId = ClientId },
            Json,
            cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorAsync(response, cancellationToken);
        }

        var body = await response.Content.ReadFromJsonAsync<CodeResponse>(Json, cancellationToken)
            ?? throw new DeviceAuthException("invalid_response", "portal.example sent an empty response.");

        return new DeviceCode(
            body.DeviceCode,
            body.UserCode,
            VerificationUri(body),
            TimeSpan.FromSeconds(body.ExpiresIn),
            TimeSpan.FromSeconds(Math.Max(1, body.Interval)));
    }

    /// <summary>
    /// Step 2: wait until the user approves, then return the access token.
    /// </summary>
    /// <exception cref="DeviceAuthException">expired_token or access_denied.</exception>
    public async Task<string> WaitForTokenAsync(DeviceCode code, CancellationToken cancellationToken = default)
    {
        var interval = code.Interval;
        var waited = TimeSpan.Zero;

        while (true)
        {
            // The delay comes before each poll, so the first token request happens one interval
            // after the code is issued, and cancellation during the wait surfaces from the delay
            // function.
            await _delay(interval, cancellationToken);
            waited += interval;

            using var response = await _http.PostAsJsonAsync(
                "api/auth/device/token",
                new { grantType = GrantType, deviceCode = code.Code, clientId = ClientId },
                Json,
                cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadFromJsonAsync<TokenResponse>(Json, cancellationToken);
                return !string.IsNullOrEmpty(body?.AccessToken)
                    ? body.AccessToken
                    : throw new DeviceAuthException("invalid_response", "portal.example sent no token.");
            }

            var error = await ErrorAsync(response, cancellationToken);
            switch (error.Error)
            {
                // Expiry is judged by summed delays only, not wall-clock time, so request latency
                // is not counted; e.g. a 600 s lifetime with a 5 s interval allows about 120 polls
                // before pending turns into expired_token.
                case "authorization_pending" when waited < code.ExpiresIn:
                    continue;
                case "slow_down" when waited < code.ExpiresIn:
                    // RFC 8628: back off by five seconds.
                    interval += SlowDownStep;
                    continue;
                // Reached only once the waited time has reached the code's lifetime, so a pending
                // or slow_down reply at that point becomes expired_token rather than another poll.
                case "authorization_pending" or "slow_down":
                    throw new DeviceAuthException(
                        "expired_token",
                        "The code expired before it was approved.");
                default:
                    // Any other error, including access_denied, expired_token from the site or an
                    // http_NNN fallback, ends polling immediately.
                    throw error;
            }
        }
    }

    /// <summary>Who the token belongs to, for "Signed in as …".</summary>
    /// <returns>null when the token is no longer valid.</returns>
    /// <exception cref="DeviceAuthException">When the site answers with another error.</exception>
    public async Task<AccountInfo?> GetAccountAsync(string token, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Get, "api/ocr/session", token);
        using var response = await _http.SendAsync(request, cancellationToken);

        // 401 is checked before the success test so an invalid token reads as signed out rather
        // than an error.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw await ErrorAsync(response, cancellationToken);
        }

        var body = await response.Content.ReadFromJsonAsync<SessionResponse>(Json, cancellationToken);
        var user = body?.User ?? throw new DeviceAuthException("invalid_response", "portal.example sent no account.");
        return new AccountInfo(
            user.Id,
            user.Name,
            user.Role,
            user.Image,
            new AccountFeatures(
                body!.Features?.BuildPlanner == true,
                body.Features?.ActiveLoadout == true,
                body.Features?.VendorSubmissions == true));
    }

    /// <summary>Revokes the token on the site. Already-revoked counts as success.</summary>
    public async Task SignOutAsync(string token, CancellationToken cancellationToken = default)
    {
        using var request = Authorized(HttpMethod.Delete, "api/ocr/session", token);
        using var response = await _http.SendAsync(request, cancellationToken);

        // 401 is let through because a token the site no longer accepts is already signed out.
        if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Unauthorized)
        {
            throw await ErrorAsync(response, cancellationToken);
        }
    }

    private Uri VerificationUri(CodeResponse body)
    {
        // Prefilled, so the user only has to sign in and confirm.
        if (Uri.TryCreate(body.VerificationUriComplete, UriKind.Absolute, out var prefilled)
            && prefilled.Scheme == Site.Scheme
            && string.Equals(prefilled.Authority, Site.Authority, StringComparison.OrdinalIgnoreCase))
        {
            return prefilled;
        }

        // Relative to BaseAddress; if the base path lacks a trailing slash, its last segment is
        // replaced rather than appended to.
        return new Uri(Site, "device?user_code=" + Uri.EscapeDataString(body.UserCode));
    }

    private static HttpRequestMessage Authorized(HttpMethod method, string path, string token) =>
        new(method, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };

    /// <summary>Turns a non-2xx response into a DeviceAuthException, tolerating non-JSON bodies.</summary>
    private static async Task<DeviceAuthException> ErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ErrorResponse? body = null;
        try
        {
            // An empty or non-JSON body throws here and is swallowed, leaving body null so the
            // status-code fallback applies.
            body = await response.Content.ReadFromJsonAsync<ErrorResponse>(Json, cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // The upstream said something non-JSON.
            // Fall through to the generic message below.
        }

        // Without a parseable error field the code becomes http_ plus the status, e.g. http_502,
        // which never matches the pending or slow_down cases in the poll loop.
        var error = body?.Error ?? $"http_{(int)response.StatusCode}";
        var description = body?.ErrorDescription ?? error switch
        {
            "expired_token" => "The code expired before it was approved.",
            "access_denied" => "Sign-in was denied on portal.example.",
            _ => $"portal.example had a problem (error {(int)response.StatusCode}). Try again in a moment.",
        };

        return new DeviceAuthException(error, description);
    }

    // Local DTOs; private so nothing else picks up a dependency on these shapes.

    private sealed record CodeResponse(
        string DeviceCode,
        string UserCode,
        string VerificationUri,
        string VerificationUriComplete,
        int ExpiresIn,
        int Interval);

    private sealed record TokenResponse(string AccessToken);

    private sealed record SessionResponse(SessionUser User, SessionFeatures Features);

    private sealed record SessionUser(long Id, string Name, string Role, string Image);

    /// <summary>
    /// The feature flags carry explicit camelCase names because the snake-case policy would
    /// otherwise look for build_planner and the like.
    /// </summary>
    private sealed record SessionFeatures(
        [property: JsonPropertyName("buildPlanner")] bool? BuildPlanner,
        [property: JsonPropertyName("activeLoadout")] bool? ActiveLoadout,
        [property: JsonPropertyName("vendorSubmissions")] bool? VendorSubmissions);

    private sealed record ErrorResponse(string Error, string ErrorDescription);
}
