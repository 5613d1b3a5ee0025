using System;
using System.Collections.Generic;
using System.Linq;
using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Vendors;

namespace DormeVel.Core.Rolls;

/// <summary>
/// Finds the item panel inside a full screen capture, so a region is read from the panel
/// and not from whatever else is on screen.
/// </summary>
/// <remarks>
/// A recognised name is unusable as a reading position on its own: an unrelated word on
/// the monitor becomes an item, and its stat lines then substitute for the item's. The
/// category headings are the other way round. They are the panel's own furniture,
/// anchored to the panel's top-left corner, which means the panel beneath them is wherever
/// they are - and an item carries none unless it actually has that roll, so nothing
/// merely resembling one can stand in for the panel.
/// </remarks>
public static class ItemPanelLocator
{
    // Enough to hold the panel's column together across its top; a wider margin lets a
    // word that happens to be aligned with the heading column into the estimate.
    private const double ColumnTolerance = 14;

    // The panel's width and where its text begins, in the game's pixels, scaled by the
    // render scale like every other panel figure.
    private const double Width = 430;
    private const double LeftMargin = 14;

    // How far the rarity line sits above the panel's top, and how far above the first
    // category heading the search for it reaches, in the same pixels, scaled like the rest.
    private const double AboveRarity = 72;
    private const double AboveHeadings = 420;

    // How wide a heading is per character, in the game's pixels. Used when a heading has
    // no width on file.
    private const double LetterWidth = 9.3;

    public static (PixelRect panel, double scale)? Find(
        IReadOnlyList<OcrTextLine> lines, int frameWidth, int frameHeight)
    {
        // Positions and widths are scaled from fractions of the frame to pixels, so everything
        // below is in frame pixels.
        var headings = lines
            .Select(l => (l, heading: VendorText.IsPanelHeading(l.Text, out var core), core))
            .Where(h => h.heading)
            .Select(h => (x: h.l.Bounds.X * frameWidth, y: h.l.Bounds.Y * frameHeight,
                width: h.l.Bounds.Width * frameWidth, text: h.l.Text.Trim(), core: h.core))
            .ToList();
        // A single heading cannot show a shared left edge, so at least two are needed.
        if (headings.Count < 2) return null;

        // The largest set that stands on a common left edge: the panel's own headings, not
        // a column of statistics or bullet characters that happen to name them.
        var tolerance = ColumnTolerance * Math.Max(1, frameHeight / 1125.0);
        // Every heading is tried as the anchor; a column needs two members and at least one core
        // heading, and the largest wins, with ties going to the first found.
        var column = headings
            .Select(anchor => headings.Where(h => Math.Abs(h.x - anchor.x) <= tolerance).ToList())
            .Where(c => c.Count >= 2 && c.Any(h => h.core))
            .MaxBy(c => c.Count);
        if (column == null) return null;

        // Match the magnification the panel was drawn at on this monitor rather than
        // assume a fixed height: at the same monitor scaling a 4K display renders
        // the panel 1.5x larger. A heading is measured against the width it has no matter
        // where it sits in the row, so the differences between them cancel and what is
        // left is the render scale.
        var scale = Scale(column.Select(h => (h.text, h.width)), frameHeight);
        // The panel's left edge sits a scaled margin left of the column; at scale 1.5, 14 pixels
        // become 21.
        var left = column.Min(h => h.x) - LeftMargin * scale;
        var right = left + Width * scale;
        var firstHeading = column.Min(h => h.y);

        // The nearest text above the first heading that sits where the panel's right-hand
        // table is and reads as a rarity line.
        var rarity = lines
            .Select(l => (x: l.Bounds.X * frameWidth, y: l.Bounds.Y * frameHeight, text: l.Text))
            .Where(l => l.x >= left && l.x < left + 258 * scale
                && l.y < firstHeading && l.y > firstHeading - AboveHeadings * scale)
            .Where(l => VendorText.RarityOf(l.text) != null)
            .OrderByDescending(l => l.y)
            .Select(l => (double?)l.y)
            .FirstOrDefault();
        // The rarity line is a fixed distance below the panel's top; failing that, a fixed
        // distance above the heading is the honest fallback rather than the title text
        // that appears elsewhere on screen.
        var top = (rarity - AboveRarity * scale) ?? (firstHeading - AboveHeadings * scale);

        // Clamped so a panel partly off screen still yields a rectangle inside the frame; x2 is
        // clamped from x1, so the width is never negative.
        var x1 = (int)Math.Clamp(Math.Round(left), 0, frameWidth);
        var y1 = (int)Math.Clamp(Math.Round(top), 0, frameHeight);
        var x2 = (int)Math.Clamp(Math.Round(right), x1, frameWidth);

        // Down to the bottom of the frame, as with the stash panel: the panel's depth is
        // not known.
        return (new PixelRect(x1, y1, x2 - x1, frameHeight - y1), scale);
    }

    /// <summary>
    /// Each heading gives a ratio of measured width to drawn width; the median ignores a stray
    /// reading.
    /// </summary>
    internal static double Scale(IEnumerable<(string text, double width)> headings, int frameHeight)
    {
        // A heading not on file is estimated from its length, but only at six characters or more;
        // shorter text gives NaN, and the range check then drops it.
        var ratios = headings
            .Select(h => HeadingWidths.TryGetValue(h.text, out var known) ? h.width / known
                : h.text.Length >= 6 ? h.width / (h.text.Length * LetterWidth) : double.NaN)
            .Where(r => r is > 0.25 and < 4)
            .Order()
            .ToList();
        // With no usable ratio the scale falls back to frame height over 1125, so a 2250 pixel
        // tall frame gives 2.
        return ratios.Count > 0 ? ratios[ratios.Count / 2] : frameHeight / 1125.0;
    }

    // How wide each of the panel's own headings is as drawn, in the game's pixels. Used to
    // recover the render scale from a heading's measured width.
    private static readonly Dictionary<string, double> HeadingWidths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Brand Set"] = 91,
        ["Core Attribute"] = 130,
        ["Expertise"] = 83,
        ["Attributes"] = 90,
        ["Dye"] = 34,
    };
}
