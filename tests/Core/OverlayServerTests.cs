/*
 * Builds an overlay server over a bare HTML page and sends it one request per case, then checks
 * the status code it answers and that its LookPosted callback never ran. The cases cover a foreign
 * Host header, a foreign Origin on a POST to /look, an unknown path, and a POST to /state.
 */
using System.Net;
using System.Text;
using DormeVel.Core.Overlay;

namespace DormeVel.Tests.Core;

public sealed class OverlayServerTests
{
    [Theory]
    [InlineData("GET", "/", "elsewhere.example", null, HttpStatusCode.Forbidden)]
    [InlineData("POST", "/look", null, "http://elsewhere.example", HttpStatusCode.Forbidden)]
    [InlineData("GET", "/missing", null, null, HttpStatusCode.NotFound)]
    [InlineData("POST", "/state", null, null, HttpStatusCode.MethodNotAllowed)]
    public async Task Refuses_foreign_hosts_and_origins_unknown_paths_and_other_methods(
        string method, string path, string? host, string? origin, HttpStatusCode expected)
    {
        using var server = new OverlayServer("<html></html>", 0);
        var posted = false;
        // The flag turns true only if the server hands a posted look to this callback, and every
        // case must leave it false.
        server.LookPosted = _ => posted = true;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        // The trailing slash is trimmed so the path joins with exactly one; a Url ending in '/'
        // plus "/look" gives ".../look".
        using var request = new HttpRequestMessage(new HttpMethod(method), server.Url.TrimEnd('/') + path);
        if (host is not null)
        {
            request.Headers.Host = host;
        }
        if (origin is not null)
        {
            request.Headers.Add("Origin", origin);
        }
        // Only POST gets a JSON body, so the /look and /state cases reach the server as posts that
        // carry content.
        if (method == "POST")
        {
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
        }

        using var response = await http.SendAsync(request);

        Assert.Equal(expected, response.StatusCode);
        Assert.False(posted);
    }
}
