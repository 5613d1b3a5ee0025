/*
 * Checks that TokenUpgradeHandler raises TokenUpgraded, with the sent and the returned bearer
 * token, only when a response from its own site carries a different token in the upgrade header. A
 * stub inner handler answers every request with a chosen header value, so no network is used.
 */
using System.Net.Http.Headers;
using DormeVel.Services;

namespace DormeVel.Tests.App;

public class TokenUpgradeHandlerTests
{
    private static readonly Uri Site = new("https://ixvizo.gg/");

    [Theory]
    [InlineData("https://ixvizo.gg/api/ocr/session", "new-token", true)]
    [InlineData("https://ixvizo.gg/api/ocr/session", "old-token", false)]
    [InlineData("https://elsewhere.example/api/ocr/session", "new-token", false)]
    public async Task Raises_only_for_a_new_token_from_the_site(string url, string answered, bool raised)
    {
        // Three cases: the site answering with a new token raises; the site echoing the same token
        // does not; another host sending a new token is ignored.
        var handler = new TokenUpgradeHandler(Site) { InnerHandler = new Answering(answered) };
        (string Sent, string Upgraded)? upgrade = null;
        handler.TokenUpgraded += (sent, upgraded) => upgrade = (sent, upgraded);
        using var client = new HttpClient(handler);
        using var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", "old-token") },
        };

        using var response = await client.SendAsync(request);

        // A nullable tuple lets one assertion cover both the raised and the not-raised cases.
        Assert.Equal(raised ? ("old-token", "new-token") : null, upgrade);
    }

    /// <summary>Answers every request with the given token in the upgrade header.</summary>
    private sealed class Answering(string token) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // RequestMessage is set, as a real handler would, so the response links back to the
            // request it answers.
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK) { RequestMessage = request };
            response.Headers.Add(TokenUpgradeHandler.HeaderName, token);
            return Task.FromResult(response);
        }
    }
}
