/*
 * Runs a real OverlayServer with the page embedded in the app and drives it over HTTP: the page at
 * the root, server-sent events at /events, the last published state at /state, and a posted look
 * handed to the LookPosted callback. Every request shares a five-second timeout so a hung server
 * fails the test instead of blocking it.
 */
using System.Net;
using System.Text;
using DormeVel.Core.Overlay;
using DormeVel.Services;

namespace DormeVel.Tests.App;

public sealed class StreamOverlayTests
{
    [Fact]
    public async Task Serves_the_shipped_page_publishes_the_state_and_takes_the_look()
    {
        var page = ShippedPage();
        using var server = new OverlayServer(page, 0);
        StreamOverlayLook? look = null;
        // The callback's bool is true only when FromPage accepted the JSON; the parsed look is
        // captured for the final assertion.
        server.LookPosted = json => (look = StreamOverlayLook.FromPage(json)) is not null;
        using var http = new HttpClient { BaseAddress = new Uri(server.Url), Timeout = TimeSpan.FromSeconds(5) };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        Assert.Equal(page, await http.GetStringAsync("/", timeout.Token));

        using var events = new StreamReader(await http.GetStreamAsync("/events", timeout.Token));
        // Before anything is published the stream sends an empty object, so a freshly opened page
        // has a state to draw.
        Assert.Equal("data: {}", await NextDataAsync(events, timeout.Token));
        const string State = """{"running":true,"session":1}""";
        server.Publish(State);
        Assert.Equal("data: " + State, await NextDataAsync(events, timeout.Token));
        // The published state is also kept for a plain GET.
        Assert.Equal(State, await http.GetStringAsync("/state", timeout.Token));

        using var posted = await http.PostAsync("/look", new StringContent(
            """{"scale":3.5,"stats":false,"events":-1,"compact":true,"x":1.2,"y":0.25,"theme":"dark"}""",
            Encoding.UTF8, "application/json"), timeout.Token);

        // An accepted look is answered with 204 No Content; theme is dropped as an unknown key and
        // the values are clamped as FromPage does.
        Assert.Equal(HttpStatusCode.NoContent, posted.StatusCode);
        Assert.Equal(new StreamOverlayLook { Scale = 2, Stats = false, Events = 0, Compact = true, X = 1, Y = 0.25 }, look);
    }

    /// <summary>The page as the app ships it, from the app's own assembly.</summary>
    private static string ShippedPage()
    {
        using var stream = typeof(StreamOverlayLook).Assembly.GetManifestResourceStream("DormeVel.Overlay.overlay.html")!;
        return new StreamReader(stream).ReadToEnd();
    }

    private static async Task<string?> NextDataAsync(StreamReader events, CancellationToken token)
    {
        string? line;
        // Skips comment, blank and other lines until a data line, returning null if the stream
        // ends first.
        while ((line = await events.ReadLineAsync(token)) is not null && !line.StartsWith("data: "))
        {
        }
        return line;
    }
}
