/*
 * Walks DeviceAuthClient through a device sign-in against a stub site that answers from a fixed
 * queue: a code request, a poll answered pending, a poll that yields the token, the account fetch,
 * and then a second wait whose code is already at its expiry. The poll delay is replaced by an
 * immediate task, so the test never waits out the interval.
 */
using System.Net;
using DormeVel.Core.Account;

namespace DormeVel.Tests.Core;

public class DeviceAuthClientTests
{
    private const string Pending = """{"error":"authorization_pending"}""";

    /// <summary>Answers each request with the next status and body, keeping the paths it was sent.</summary>
    private sealed class Site(params (HttpStatusCode Status, string Body)[] responses) : HttpMessageHandler
    {
        /// <summary>
        /// Responses are consumed in order; one request too many makes Dequeue throw, so the queue
        /// also limits how many calls the client may make.
        /// </summary>
        private readonly Queue<(HttpStatusCode Status, string Body)> _responses = new(responses);
        public List<string> Paths { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            var (status, body) = _responses.Dequeue();
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public async Task Signs_in_after_a_pending_poll_and_a_code_pending_at_its_expiry_ends_as_expired_token()
    {
        var site = new Site(
            (HttpStatusCode.OK, """{"device_code":"dev","user_code":"12345678","verification_uri":"","verification_uri_complete":"","expires_in":600,"interval":5}"""),
            (HttpStatusCode.BadRequest, Pending),
            (HttpStatusCode.OK, """{"access_token":"token"}"""),
            (HttpStatusCode.OK, """{"user":{"id":7,"name":"Vel","role":"user"},"features":{"buildPlanner":true}}"""),
            (HttpStatusCode.BadRequest, Pending));
        // The site's poll interval is skipped rather than waited.
        var client = new DeviceAuthClient(new HttpClient(site) { BaseAddress = new("https://ixvizo.gg/") }, (_, _) => Task.CompletedTask);

        var code = await client.RequestCodeAsync();
        var token = await client.WaitForTokenAsync(code);

        // The eight-digit user code is shown as two groups of four joined by a hyphen.
        Assert.Equal(("1234-5678", "token"), (code.DisplayCode, token));
        Assert.Equal(new AccountInfo(7, "Vel", "user", null, new AccountFeatures(BuildPlanner: true)), await client.GetAccountAsync(token));
        // Two token polls, the first pending and the second with the token; the account comes from
        // the session path.
        Assert.Equal(["/api/auth/device/code", "/api/auth/device/token", "/api/auth/device/token", "/api/ocr/session"], site.Paths);

        // With ExpiresIn equal to Interval, the last queued answer is pending and the wait ends
        // with expired_token instead of polling again, which the empty queue would refuse.
        var expired = await Assert.ThrowsAsync<DeviceAuthException>(() => client.WaitForTokenAsync(code with { ExpiresIn = code.Interval }));
        Assert.Equal("expired_token", expired.Error);
    }
}
