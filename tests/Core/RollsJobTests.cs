using DormeVel.Core.Imaging;
using DormeVel.Core.Rolls;
using DormeVel.Core.Vendors;

namespace DormeVel.Tests.Core;

public class RollsJobTests
{
    [Fact]
    public async Task Details_panel_is_read_and_each_roll_graded_against_the_catalogue()
    {
        // A named mask's panel, its headings on one left edge at x 414, drawn at scale 1. OCR reads every
        // line but the last roll's value, which only the picture holds.
        var frame = BgraImage.Create(1920, 1125);
        var ocr = new PatchOcr();
        (string Text, int Y, int Width)[] lines =
        [
            ("Night Watch", 200, 200), ("High-End Mask", 250, 200), ("Core Attribute", 300, 130), ("+15.0% Weapon Damage", 330, 250),
            ("Attributes", 380, 90), ("+8.0% Critical Hit Chance", 410, 250),
        ];
        foreach (var (text, y, width) in lines)
            ocr.Write(frame, 414, y, width, 20, text);
        PatchOcr.DrawNumber(frame, 414, 450, "+5.0%");
        ocr.Write(frame, 560, 450, 200, 40, "Hazard Protection");

        var check = await new RollReader().ReadAsync(frame, ocr);

        Assert.Equal(("Night Watch", "high_end", VendorItemKind.Gear, false), (check!.Name, check.Rarity, check.Kind, check.Prototype));
        // The core on its core scale, the named item's fixed roll perfect, the rest against its attribute maximum.
        Assert.Equal(
            ["+15.0% Weapon Damage core 15 1", "+8.0% Critical Hit Chance perfect 8 1", "+5.0% Hazard Protection  10 0.5"],
            check.Rolls.Select(r => $"{r.Roll} {(r.Core ? "core" : r.Perfect ? "perfect" : "")} {r.Max} {r.Quality}"));
        Assert.Equal(2.5 / 3, check.Quality!.Value, 6);
    }
}
