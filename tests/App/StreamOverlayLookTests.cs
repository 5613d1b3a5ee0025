/*
 * Checks that StreamOverlayLook.FromPage clamps values sent by the page into range, ignores
 * unknown keys, and returns null for input that isn't a JSON object.
 */
using DormeVel.Services;

namespace DormeVel.Tests.App;

public class StreamOverlayLookTests
{
    [Fact]
    public void A_look_from_the_page_is_held_to_its_tested_range()
    {
        var look = StreamOverlayLook.FromPage("""{"scale":3.5,"events":-1,"x":1.2,"y":0.25,"compact":true,"unknown":1}""");

        // Out-of-range values are clamped: scale 3.5 to 2, events -1 to 0, x 1.2 to 1; an empty
        // object gives the defaults.
        Assert.Equal(new StreamOverlayLook { Scale = 2, Events = 0, X = 1, Y = 0.25, Compact = true }, look);
        Assert.Equal(new StreamOverlayLook(), StreamOverlayLook.FromPage("{}"));
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    public void A_broken_look_keeps_what_was_shown(string json)
    {
        Assert.Null(StreamOverlayLook.FromPage(json));
    }
}
