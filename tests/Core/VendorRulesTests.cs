using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;
using DormeVel.Core.Vendors;

namespace DormeVel.Tests.Core;

public class VendorRulesTests
{
    [Theory]
    [InlineData("+12.5%", "125", true)]   // a percentage, read in tenths
    [InlineData("+1,250", "1250", false)] // the comma is too short to be a glyph
    [InlineData("12.5%", null, false)]    // no '+' opens it: no read at all
    public void Digit_box_reads_the_number_its_plus_opens(string text, string? digits, bool percent)
    {
        var frame = BgraImage.Create(220, 70);
        PatchOcr.DrawNumber(frame, 12, 15, text);

        var read = VendorDigits.Default.Read(frame, new PixelRect(0, 0, 220, 70));

        Assert.Equal((digits, percent), (read?.Digits, read?.Percent ?? false));
    }

    /// <summary>Lines one under another, 0.1 of the height apart; at x 0.7 when prefixed with '>'.</summary>
    private static List<OcrTextLine> Lines(params string[] texts) =>
        texts.Select((t, i) => new OcrTextLine(t.TrimStart('>'), new NormalizedRect(t.StartsWith('>') ? 0.7 : 0.05, 0.1 * i, 0.3, 0.05))).ToList();

    [Fact]
    public void Layout_takes_a_level_label_read_twice_as_one_row()
    {
        // Rows 126 apart on a 1920x1125 frame; the first label is read again 2 pixels lower.
        var lines = new[] { 300.0, 302, 426, 552 }
            .Select(y => new OcrTextLine("Level 40", new NormalizedRect(700 / 1920.0, y / 1125, 60 / 1920.0, 20 / 1125.0))).ToList();

        var layout = VendorLayout.Find(lines, 1920, 1125)!;

        Assert.Equal([300, 426, 552], layout.RowTops.Select(y => Math.Round(y)));
    }

    [Fact]
    public void Row_gives_name_stock_brand_and_a_core_whose_value_wrapped_below_it()
    {
        Assert.Equal(
            new VendorRowText("Field Mask", "Gila Guard", VendorItemKind.Gear, new VendorRoll("Weapon Damage", 14.5, true), 3, null!, true),
            VendorText.ParseRow(Lines("Field Mask (Stock: 3)", "Gi1a Guard", "Weapon Damage", "+14.5%")));
    }

    [Fact]
    public void Panel_is_sectioned_by_its_headings_down_to_the_first_hint()
    {
        var panel = VendorText.ParsePanel(Lines(
            "Stone Wall", "High-End Chest", "Core Attribute", "+170,370 Armor", "Weapon Damage",
            "Attributes", "+24,000 Health", ">+9% Headshot Damage", "Talents", "Stedy Aim", "Buy item", "+6% Critical Hit Chance"));

        Assert.Equal(("Stone Wall", "high_end", new VendorRoll("Armor", 170370, false), "Steady Aim"), (panel.Name, panel.Rarity, panel.Core, panel.Talent));
        Assert.Equal([new VendorRoll("Health", 24000, false)], panel.Attributes);
        Assert.Empty(panel.MoreCores!);
        // The second core has no value: it waits, in its place among the cores, for a read of its own.
        var unread = Assert.Single(panel.Unread!);
        Assert.Equal(("Weapon Damage", (int?)1), (unread.Name, unread.CoreIndex));
    }

    [Theory]
    [InlineData(true)]  // an unread roll in its place among the cores
    [InlineData(false)] // no heading read: the core is found by its name alone
    public async Task Panel_core_whose_value_OCR_missed_is_read_off_the_picture(bool heading)
    {
        var frame = BgraImage.Create(1920, 1125);
        var ocr = new PatchOcr();
        ocr.Write(frame, 414, 200, 200, 20, "Field Mask");
        ocr.Write(frame, 414, 250, 200, 20, "High-End Mask");
        if (heading) ocr.Write(frame, 414, 300, 130, 20, "Core Attribute");
        PatchOcr.DrawNumber(frame, 414, 340, "+12.5%");
        ocr.Write(frame, 600, 340, 200, 40, "Weapon Damage");
        ocr.Write(frame, 414, 400, 90, 20, "Attributes");
        ocr.Write(frame, 414, 430, 250, 20, "+6.0% Critical Hit Chance");

        var reader = await DetailsPanelReader.ReadAsync(frame, await ocr.RecognizeLinesAsync(frame), new PixelRect(400, 178, 430, 947), 1, ocr, null, default);
        var done = await reader.CompleteAsync(VendorItemKind.Gear, "Field Mask", default);

        Assert.Null(reader.Merged.Core);
        Assert.Equal((new VendorRoll("Weapon Damage", 12.5, true), heading), (done.Core, reader.CoreNames.Contains("Weapon Damage")));
        Assert.Equal([new VendorRoll("Critical Hit Chance", 6, true)], done.Attributes);
    }
}
