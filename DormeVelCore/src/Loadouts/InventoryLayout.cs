using DormeVel.Core.Ocr;

namespace DormeVel.Core.Loadouts;

/// <summary>A tile's box in the inventory image, at native scale.</summary>
public readonly record struct ReferenceRect(Double X, Double Y, Double Width, Double Height);

/// <summary>
/// One inventory box, in the inventory image's pixels: the whole tile and the icon area
/// within it.
/// </summary>
public sealed record InventoryTile(LoadoutSlot Slot, ReferenceRect Tile, ReferenceRect Picture);

/// <summary>
/// Where the inventory image's boxes land on a live frame: the image scaled by a fit
/// factor and shifted by an offset -- the same numbers for every tile.
/// </summary>
public sealed class InventoryLayout
{
    private const int MinAnchors = 3;

    // Labels the inventory image carries: (label, prefix match with a numeric suffix,
    // left, top) in the inventory image's pixels.
    private static readonly (String Label, Boolean Prefix, Double Left, Double Top)[] Anchors =
    [
        ("Weapons", false, 1205, 173),
        ("Gear", false, 1203, 418),
        ("Skills", false, 1197, 741),
        ("IXVIZO LEVEL", false, 1823, 224),
        ("Inventory", true, 1436, 121),
    ];

    /// <summary>
    /// Fits scale and offset from the recognised text lines' positions against the known
    /// label anchors. Needs at least three anchors, a plausible scale, and every anchor
    /// landing within 3% of the frame height of where it was read; otherwise null.
    /// </summary>
    public static InventoryLayout? Find(IReadOnlyList<OcrTextLine> lines, int frameWidth, int frameHeight)
    {
        // The first matching line per anchor is used.
        List<(double InventoryX, double InventoryY, double FrameX, double FrameY)> matches = [];

        foreach ((String label, Boolean prefix, Double left, Double top) in Anchors)
        {
            // Text is trimmed before comparison, so stray spaces around the recognised text do not
            // stop a match.
            OcrTextLine? line = lines.FirstOrDefault(l => IsLabel(l.Text.Trim(), label, prefix));

            if (line is null) continue;

            // OCR bounds are normalised 0..1, so they are multiplied by the frame size to get
            // pixels.
            matches.Add((left, top, line.Bounds.X * frameWidth, line.Bounds.Y * frameHeight));
        }

        // Fewer than three points leave the fit too weakly constrained to check against itself.
        if (matches.Count < MinAnchors) return null;

        // Centroids of both point sets; the offset is then chosen so the scaled inventory centroid
        // lands on the frame centroid.
        double cx = matches.Average(a => a.InventoryX), cy = matches.Average(a => a.InventoryY);
        double fx = matches.Average(a => a.FrameX), fy = matches.Average(a => a.FrameY);
        double sxy = 0, sxx = 0;
        foreach (var (ix, iy, odx, ody) in matches)
        {
            // Least-squares scale for a uniform scale plus shift, with no rotation, using both
            // axes together.
            sxy += (ix - cx) * (odx - fx) + (iy - cy) * (ody - fy);
            sxx += (ix - cx) * (ix - cx) + (iy - cy) * (iy - cy);
        }

        // Zero only when every matched anchor sits at the same inventory point.
        if (sxx <= 0) return null;

        double scale = sxy / sxx;
        if (scale is < 0.25 or > 4) return null; // reject a bogus fit outright

        InventoryLayout layout = new(scale, fx - scale * cx, fy - scale * cy);
        // For a 1080-pixel-tall frame this allows 32.4 pixels of error per axis.
        double tolerance = 0.03 * frameHeight;

        foreach (var (ix, iy, odx, ody) in matches)
        {
            var (x, y, _, _) = layout.ToFrame(new ReferenceRect(ix, iy, 0, 0));
            // One outlying label, such as a misread match elsewhere on screen, rejects the whole
            // layout.
            if (Math.Abs(x - odx) > tolerance || Math.Abs(y - ody) > tolerance) return null;
        }

        return layout;
    }

    // A label line, with an optional numeric suffix for the prefix mode.
    private static Boolean IsLabel(String line, String label, Boolean prefix)
    {
        if (!prefix)
            return String.Equals(line, label, StringComparison.OrdinalIgnoreCase);

        // Requires text after the label, so a bare label with no number never matches.
        if (!line.StartsWith(label, StringComparison.OrdinalIgnoreCase) || line.Length <= label.Length)
            return false;

        // Accepts forms like "Inventory: 42" or "Inventory 42" once colons and spaces are skipped.
        String rest = line[label.Length..].TrimStart(':', ' ');
        return rest.Length > 0 && Char.IsDigit(rest[0]);
    }

    public Double Scale { get; }
    public Double OffsetX { get; }
    public Double OffsetY { get; }

    /// <summary>
    /// Width and height only scale; the offset moves the corner alone.
    /// </summary>
    public (Double X, Double Y, Double Width, Double Height) ToFrame(ReferenceRect rect) => (
        OffsetX + rect.X * Scale, OffsetY + rect.Y * Scale,
        rect.Width * Scale, rect.Height * Scale);

    private InventoryLayout(Double scale, Double offsetX, Double offsetY)
    {
        Scale = scale;
        OffsetX = offsetX;
        OffsetY = offsetY;
    }

    /// <summary>Test seam: tile geometry against a known scale and offset.</summary>
    internal static InventoryLayout Create(Double scale, Double offsetX, Double offsetY) => new(scale, offsetX, offsetY);

    public static IReadOnlyList<InventoryTile> Tiles { get; } =
    [
        new InventoryTile(LoadoutSlot.Signature, new(1192, 192, 248, 98), new(1195, 192, 200, 98)),
        new InventoryTile(LoadoutSlot.Primary, new(1190, 310, 250, 92), new(1225, 318, 175, 70)),
        new InventoryTile(LoadoutSlot.Secondary, new(1444, 302, 261, 96), new(1480, 308, 180, 75)),
        new InventoryTile(LoadoutSlot.Sidearm, new(1717, 295, 193, 95), new(1745, 300, 120, 80)),
        new InventoryTile(LoadoutSlot.Mask, new(1187, 437, 241, 95), new(1260, 440, 140, 90)),
        new InventoryTile(LoadoutSlot.Backpack, new(1438, 435, 262, 93), new(1525, 438, 140, 90)),
        new InventoryTile(LoadoutSlot.Chest, new(1185, 538, 240, 94), new(1260, 541, 140, 90)),
        new InventoryTile(LoadoutSlot.Gloves, new(1435, 543, 263, 91), new(1510, 546, 140, 90)),
        new InventoryTile(LoadoutSlot.Holster, new(1185, 638, 237, 94), new(1255, 641, 140, 90)),
        new InventoryTile(LoadoutSlot.Kneepads, new(1434, 643, 261, 95), new(1505, 646, 160, 90)),
        new InventoryTile(LoadoutSlot.Skill1, new(1183, 768, 237, 90), new(1355, 770, 65, 55)),
        new InventoryTile(LoadoutSlot.Skill2, new(1430, 772, 253, 90), new(1612, 792, 75, 40)),
    ];
}
