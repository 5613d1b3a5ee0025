/*
 * Derives a vendor panel's geometry from OCR text lines, treating each line's bounds as fractions
 * of the frame size. Find locates a column of level labels and an optional Restock line above it,
 * estimates a scale against a reference layout, measures the row pitch and fills in rows the OCR
 * missed. The immutable result then yields pixel rectangles, each clipped to the frame passed in.
 * WithRow and NextRowTop let callers grow the row list one row at a time.
 */
using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;

namespace DormeVel.Core.Vendors;

/// <summary>
/// The frame-relative regions of a captured vendor panel.
/// </summary>
public sealed class VendorLayout
{
    /// <summary>
    /// Row spacing in pixels at scale 1; Find's fallback makes scale 1 a frame 1125 pixels tall.
    /// </summary>
    private const double ReferencePitch = 125.5;

    /// <summary>
    /// Horizontal distance at scale 1 from the Restock text's left edge to the level column.
    /// </summary>
    private const double ReferenceRestockToLevel = 562;

    private VendorLayout(double scale, double levelX, IReadOnlyList<double> rowTops, double? restockY, double panelLeft)
    {
        Scale = scale;
        LevelX = levelX;
        RowTops = rowTops;
        RestockY = restockY;
        PanelLeft = panelLeft;
    }

    public double Scale { get; }

    public double LevelX { get; }

    public IReadOnlyList<double> RowTops { get; }

    public double? RestockY { get; }

    public double PanelLeft { get; }

    /// <summary>
    /// Offsets are reference pixels times Scale, so at scale 2 this cell starts 760 pixels left of
    /// LevelX; a row index outside RowTops throws.
    /// </summary>
    public PixelRect NameCell(BgraImage frame, int row) =>
        Clamp(frame, LevelX - 380 * Scale, RowTops[row] - 18 * Scale, 372 * Scale, 118 * Scale);

    public PixelRect PriceCell(BgraImage frame, int row) =>
        Clamp(frame, LevelX + 84 * Scale, RowTops[row] + 50 * Scale, 96 * Scale, 42 * Scale);

    public PixelRect StripProbe(BgraImage frame, int row) =>
        Clamp(frame, LevelX - 590 * Scale, RowTops[row] + 15 * Scale, 55 * Scale, 70 * Scale);

    public PixelRect HighlightProbe(BgraImage frame, int row) =>
        Clamp(frame, LevelX + 82 * Scale, RowTops[row] + 2 * Scale, 26 * Scale, 90 * Scale);

    public PixelRect Panel(BgraImage frame)
    {
        // Starts 15 scaled pixels above Restock when it was found, otherwise 35 above the first
        // row, and runs to the frame's bottom.
        double top = RestockY is { } restockY ? restockY - 15 * Scale : RowTops[0] - 35 * Scale;
        return Clamp(frame, PanelLeft, top, 460 * Scale, frame.Height - top);
    }

    /// <summary>
    /// Finds the panel's evenly spaced level rows.
    /// </summary>
    public static VendorLayout? Find(IReadOnlyList<OcrTextLine> lines, int frameWidth, int frameHeight)
    {
        OcrTextLine? restock = lines.FirstOrDefault(l => l.Text.TrimStart().StartsWith("Restock", StringComparison.OrdinalIgnoreCase));
        List<(double X, double Y, double Height)> level = lines
            .Where(l => IsLevelLabel(l.Text))
            .Select(l => (X: l.Bounds.X * frameWidth, Y: l.Bounds.Y * frameHeight, Height: l.Bounds.Height * frameHeight))
            .ToList();
        if (level.Count == 0)
        {
            return null;
        }

        double levelX = Median(level.Select(l => l.X));
        // Keeps only labels within 2% of the frame width of the median X, so stray matches
        // elsewhere on screen drop out before the count check.
        level = level.Where(l => Math.Abs(l.X - levelX) <= 0.02 * frameWidth).OrderBy(l => l.Y).ToList();
        if (level.Count < (restock is null ? 2 : 1))
        {
            return null;
        }

        double columnX = Median(level.Select(l => l.X));
        double? restockY = null;
        double scale;
        if (restock is not null)
        {
            double restockX = restock.Bounds.X * frameWidth;
            double restockYTop = restock.Bounds.Y * frameHeight;
            // Restock counts only when it sits above the first label and left of the column; a
            // Restock 562 pixels left of the column gives scale 1.
            if (restockYTop < level[0].Y && restockX < columnX)
            {
                restockY = restockYTop;
                scale = (columnX - restockX) / ReferenceRestockToLevel;
            }
            else if (level.Count >= 2)
            {
                // Restock is ignored here, and this height-based guess only seeds Pitch before
                // being replaced from the measured pitch.
                scale = frameHeight / 1125.0;
            }
            else
            {
                return null;
            }
        }
        else
        {
            scale = frameHeight / 1125.0;
        }

        // With two or more labels and no usable Restock, scale follows the measured pitch, so a
        // pitch of 251 pixels gives scale 2.
        double pitch = level.Count >= 2 ? Pitch(level.Select(l => l.Y).ToList(), ReferencePitch * scale) : ReferencePitch * scale;
        if (level.Count >= 2 && restockY is null)
        {
            scale = pitch / ReferencePitch;
        }

        // Scales outside 0.25 to 4 are rejected as implausible matches.
        if (scale is < 0.25 or > 4)
        {
            return null;
        }

        var rows = new List<double> { level[0].Y };
        foreach ((double _, double y, double _) in level.Skip(1))
        {
            double gap = y - rows[^1];
            // A gap under 40% of the pitch is the same row read twice, as in Pitch.
            if (gap <= 0.4 * pitch)
            {
                continue;
            }

            // A gap of 376.5 with pitch 125.5 rounds to 3 pitches, so two evenly spaced rows are
            // inserted; gaps implying more than six missing rows get none.
            int missing = (int)Math.Round(gap / pitch) - 1;
            for (int step = 1; step <= missing && missing <= 6; step++)
            {
                rows.Add(rows[^1] + gap / (missing + 1));
            }

            rows.Add(y);
        }

        if (restockY is { } r)
        {
            // Prepends rows one pitch apart while the new top would stay more than 5 scaled pixels
            // below Restock.
            while (rows[0] - pitch > r + 5 * scale)
            {
                rows.Insert(0, rows[0] - pitch);
            }
        }

        return new VendorLayout(scale, columnX, rows, restockY, columnX + 215 * scale);
    }

    /// <summary>
    /// The same layout with one more row added after the existing ones.
    /// </summary>
    public VendorLayout WithRow(double top) =>
        new(Scale, LevelX, [.. RowTops, top], RestockY, PanelLeft);

    /// <summary>
    /// Where the next row after the existing ones would start.
    /// </summary>
    public double NextRowTop => RowTops.Count < 2 ? RowTops[^1] + ReferencePitch * Scale : RowTops[^1] + (RowTops[^1] - RowTops[0]) / (RowTops.Count - 1);

    /// <summary>
    /// Box around a label at the given row top, for example one predicted by NextRowTop.
    /// </summary>
    public PixelRect LevelCell(BgraImage frame, double top) =>
        Clamp(frame, LevelX - 12 * Scale, top - 10 * Scale, 90 * Scale, 34 * Scale);

    /// <summary>
    /// Whether the text reads as a „Level” label: a first word of 4–6 characters close to LEVEL,
    /// followed by no other word that contains letters.
    /// </summary>
    public static bool IsLevelLabel(string text)
    {
        string[] words = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string? first = words.FirstOrDefault()?.ToUpperInvariant();
        // A five-letter word may differ from LEVEL by at most 1, other lengths by 2; a following
        // number passes but any word with letters fails.
        return first is not null
            && first.Length is >= 4 and <= 6
            && !words.Skip(1).Any(w => w.Any(char.IsLetter))
            && VendorText.Distance(first, "LEVEL") <= (first.Length == 5 ? 1 : 2);
    }

    private static double Pitch(List<double> ys, double expected)
    {
        // Gaps under 40% of the expected pitch are treated as duplicate reads; each remaining gap
        // is divided by its rounded multiple of the smallest, so gaps 125 and 250 both give 125.
        var gaps = ys.Zip(ys.Skip(1), (a, b) => b - a).Where(g => g > expected * 0.4).ToList();
        if (gaps.Count == 0)
        {
            return expected;
        }

        double smallest = gaps.Min();
        return gaps.Select(g => g / Math.Max(1, Math.Round(g / smallest))).Average();
    }

    private static double Median(IEnumerable<double> values)
    {
        // Callers pass only non-empty sequences, since an empty one would index out of range.
        double[] ordered = values.Order().ToArray();
        return ordered.Length % 2 == 1 ? ordered[ordered.Length / 2] : (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2;
    }

    private static PixelRect Clamp(BgraImage frame, double x, double y, double width, double height)
    {
        // Right and bottom are clamped no lower than left and top, so a region off the frame
        // becomes zero-sized instead of negative.
        int left = (int)Math.Clamp(Math.Round(x), 0, frame.Width);
        int top = (int)Math.Clamp(Math.Round(y), 0, frame.Height);
        int right = (int)Math.Clamp(Math.Round(x + width), left, frame.Width);
        int bottom = (int)Math.Clamp(Math.Round(y + height), top, frame.Height);
        return new PixelRect(left, top, right - left, bottom - top);
    }
}
