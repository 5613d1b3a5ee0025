/*
 * Drives SessionApiClient.UploadAsync against a stub handler that replays queued responses and
 * records the bearer parameter and body of each request. The tests check the JSON shape of an
 * upload, and that a 400 answer leads to a second post without events that still reports false.
 * They also check how 401, 429 and 503 answers become a SessionUploadException with its error
 * code, unauthorized flag, retry flag and Retry-After delay.
 */
using System.Net;
using DormeVel.Core.Events;
using DormeVel.Core.Regions;
using DormeVel.Core.Sessions;

namespace DormeVel.Tests.Core;

public class SessionApiClientTests
{
    private static readonly TrackingSession Session = new()
    {
        Id = Guid.NewGuid(),
        StartedAt = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero),
        EndedAt = new(2026, 3, 1, 13, 0, 0, TimeSpan.Zero),
        AppVersion = "1.2.3",
        Regions = [new RegionSessionStats("Chat", RegionValueKind.Feed, null, null, null, null, 4, [])],
        Events = [new SessionEvent(5, GameEventKind.Item, "Mask")],
    };

    /// <summary>Answers each request with the next response, keeping the bodies it was sent.</summary>
    private sealed class Server(params HttpResponseMessage[] responses) : HttpMessageHandler
    {
        /// <summary>
        /// Dequeue throws once the queue is empty, so a test given too few responses fails on the
        /// unexpected extra request.
        /// </summary>
        private readonly Queue<HttpResponseMessage> _responses = new(responses);
        public List<(string? Token, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Parameter is the token after the auth scheme, or null when the request has no
            // Authorization header. Content is taken as non-null, so every request here must carry
            // a body.
            Requests.Add((request.Headers.Authorization?.Parameter, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return _responses.Dequeue();
        }
    }

    /// <summary>
    /// BaseAddress ends in '/', so relative request paths resolve beneath it instead of replacing
    /// its last segment.
    /// </summary>
    private static SessionApiClient Client(Server server) => new(new HttpClient(server) { BaseAddress = new("https://tracker.example/") });

    [Fact]
    public async Task Uploads_the_session_with_enum_kinds_in_camel_case()
    {
        var server = new Server(new HttpResponseMessage(HttpStatusCode.Created));

        Assert.True(await Client(server).UploadAsync(Session, "token"));

        var (token, body) = Assert.Single(server.Requests);
        Assert.Equal("token", token);
        Assert.Contains("\"kind\":\"feed\"", body);
        Assert.Contains("\"kind\":\"item\"", body);
        Assert.Contains("\"appVersion\":\"1.2.3\"", body);
    }

    [Fact]
    public async Task An_invalid_body_is_sent_again_without_its_events()
    {
        var server = new Server(
            new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("{\"error\":\"invalid_request\"}") },
            new HttpResponseMessage(HttpStatusCode.OK));

        // The upload still reports false even though the retried post is answered 200.
        Assert.False(await Client(server).UploadAsync(Session, "token"));

        Assert.Contains("\"events\"", server.Requests[0].Body);
        Assert.DoesNotContain("\"events\"", server.Requests[1].Body);
    }

    [Theory]
    [InlineData(401, "invalid_token", false, null)]
    [InlineData(429, "slow_down", true, 30)]
    [InlineData(503, "http_503", true, null)]
    public async Task Failures_map_to_what_the_app_does_next(int status, string error, bool retryable, int? retryAfterSeconds)
    {
        // With an empty body, the error code comes from the status alone: 401 gives invalid_token,
        // 429 gives slow_down and 503 gives http_503.
        var response = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent("") };
        if (retryAfterSeconds is { } seconds) response.Headers.RetryAfter = new(TimeSpan.FromSeconds(seconds));

        var exception = await Assert.ThrowsAsync<SessionUploadException>(() => Client(new Server(response)).UploadAsync(Session, "token"));

        Assert.Equal((error, status == 401, retryable), (exception.Error, exception.IsUnauthorized, exception.Retryable));
        // RetryAfter is null unless the response carried the header, and only the 429 case sets it
        // here.
        Assert.Equal(retryAfterSeconds is { } s ? TimeSpan.FromSeconds(s) : null, exception.RetryAfter);
    }
}
