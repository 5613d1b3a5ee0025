using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Vendors;

/// <summary>
/// Reads a vendor screen: each list row's name, price, rarity and highlight, then the
/// details panel for the row it describes. Positions in a crop are scaled back to
/// full-frame before they are used.
/// </summary>
public sealed class VendorReader
{
    public Action<string>? Trace { get; init; }

    private const double CellZoom = 2;

    /// <summary>
    /// Prices glow and gradient. Each rung is a different recipe, tried only while the
    /// earlier ones fail.
    /// </summary>
    private static readonly (double zoom, bool flatten, int copies)[] PriceRetries =
    [
        (3, false, 3),
        (2, true, 2),
        (1.5, false, 3),
    ];

    public async Task<VendorReading?> ReadAsync(BgraImage frame, IOcrEngine ocr, CancellationToken cancellationToken = default)
    {
        var whole = await ocr.RecognizeLinesAsync(frame, cancellationToken);
        var layout = VendorLayout.Find(whole, frame.Width, frame.Height);
        if (layout is null) return null;

        // Rows past the ones the layout found are added while a level label can be read
        // where the next row would sit, as long as that row still fits in the frame.
        for (var pass = 0; pass < 3; pass++)
        {
            var nextTop = layout.NextRowTop;
            // Stops when a row of 90 scaled pixels would run past the bottom of the frame; at most
            // three extra rows are added.
            if (nextTop + 90 * layout.Scale > frame.Height) break;
            var test = await ReadCellAsync(frame, layout.LevelCell(frame, nextTop), layout.Scale, ocr, cancellationToken, zoom: CellZoom);
            // A row is added only when its level cell reads as a level label; the first miss ends
            // the search.
            if (!test.Any(l => VendorLayout.IsLevelLabel(l.Text))) break;
            layout = layout.WithRow(nextTop);
        }

        var items = new List<VendorItem>();
        for (var row = 0; row < layout.RowTops.Count; row++)
        {
            var nameShot = await ReadCellMappedAsync(frame, layout.NameCell(frame, row), layout.Scale,
                ocr, cancellationToken);
            Trace?.Invoke($"row {row} name: {Describe(nameShot.Lines)}");
            var first = VendorText.ParseRow(nameShot.Lines);

            // A prefix that replaces the row name is red mod text over near-black, and this
            // engine stops on it. Redrawing flattens it, but it also reworks names that read
            // fine, so it only answers when the first reading came back wrong.
            if (first is null || !first.Known && first.Kind != VendorItemKind.Other)
            {
                var flat = await ReadCellMappedAsync(frame, layout.NameCell(frame, row), layout.Scale,
                    ocr, cancellationToken, flatten: true);
                Trace?.Invoke($"row {row} name flat: {Describe(flat.Lines)}");
                var retried = VendorText.ParseRow(flat.Lines);
                // Swapping the shot too keeps CoreFromPicture working from the lines that the kept
                // reading came from.
                if (retried is not null && (first is null || retried.Known)) (first, nameShot) = (retried, flat);
            }
            // Rows with no parse at all are left out of the list.
            if (first is null) continue;

            if (first.Kind is VendorItemKind.Gear && first.Core is null)
            {
                var flat = await ReadCellMappedAsync(frame, layout.NameCell(frame, row), layout.Scale,
                    ocr, cancellationToken, flatten: true);
                Trace?.Invoke($"row {row} name flat: {Describe(flat.Lines)}");
                var retried = VendorText.ParseRow(flat.Lines);
                if (retried?.Core is { } core) first = first with { Core = core };
                else if ((CoreFromPicture(frame, nameShot) ?? CoreFromPicture(frame, flat)) is { } fromPicture)
                {
                    Trace?.Invoke($"row {row} core from its picture: {fromPicture}");
                    first = first with { Core = fromPicture };
                }
            }

            var priceShot = await ReadCellAsync(frame, layout.PriceCell(frame, row), layout.Scale,
                ocr, cancellationToken, copies: 2);
            Trace?.Invoke($"row {row} price: {Describe(priceShot)}");
            long? price = VendorText.ParsePrice(priceShot);
            // Each retry recipe is tried only while no price has parsed.
            foreach (var (zoom, flatten, copies) in PriceRetries)
            {
                if (price is not null) break;
                var other = await ReadCellAsync(frame, layout.PriceCell(frame, row), layout.Scale,
                    ocr, cancellationToken, zoom, flatten, copies);
                Trace?.Invoke($"row {row} price x{zoom}{(flatten ? " flat" : "")} ×{copies}: {Describe(other)}");
                price = VendorText.ParsePrice(other);
            }

            // The border strip's colour gives the rarity; the parsed rarity stands where
            // the strip says nothing.
            var highlighted = IsHighlighted(frame, layout.HighlightProbe(frame, row));
            // Only gear and weapon rows carry a rarity; other kinds get none even when the name
            // parse found one.
            var rarity = first.Kind is VendorItemKind.Gear or VendorItemKind.Weapon
                ? StripRarity(frame, layout.StripProbe(frame, row)) ?? first.Rarity
                : null;

            items.Add(new VendorItem(first.Name, first.Subtitle, first.Kind, rarity, price,
                first.Stock, first.Core, [], null, highlighted, false));
        }
        // A screen with no readable rows gives no reading, and the details panel is not read.
        if (items.Count == 0) return null;

        // Two rows selected at once is the picture contradicting itself: trust none of them.
        if (items.Count(i => i.Selected) > 1)
            items = items.Select(i => i with { Selected = false }).ToList();

        // The panel is read after highlighting has been settled, so PanelRow sees at most one
        // selected row.
        var panel = await DetailsPanelReader.ReadAsync(
            frame, whole, layout.Panel(frame), layout.Scale, ocr, Trace, cancellationToken);
        var target = PanelRow(items, panel.Merged);
        if (target >= 0)
        {
            var item = items[target];
            var done = await panel.CompleteAsync(item.Kind, item.Name, cancellationToken);
            // The matched row is marked selected even when it was not highlighted, since the panel
            // names it.
            items[target] = item with
            {
                Rarity = done.Rarity ?? item.Rarity,
                Core = done.Core ?? item.Core,
                Attributes = done.Attributes,
                Talent = done.Talent,
                Selected = true,
                Detailed = done.Rarity is not null || done.Core is not null
                      || done.Attributes.Count > 0 || done.Talent is not null,
            };
        }

        return new VendorReading(DateTimeOffset.Now, items);
    }

    /// <summary>
    /// Reads the core's value from the pixels under its label, when the engine read the
    /// label. Only a roll the catalog finds plausible for gear counts.
    /// </summary>
    private VendorRoll? CoreFromPicture(BgraImage frame, CellRead cell)
    {
        var label = VendorText.CoreLabel(cell.Lines);
        if (label is null) return null;

        var (left, top, width, height) = cell.ToFrame(label.Value.Bounds);
        // The strip starts just under the label, a little left of it, at least 6.5 label heights
        // wide and 1.4 tall, so a short label still covers the number beneath it.
        var cellRect = Clamp(frame, left - height * 0.4, top + height * 1.02, Math.Max(width, height * 6.5), height * 1.4);

        var read = VendorDigits.Default.Read(frame, cellRect);
        Trace?.Invoke($"{label.Value.Text} under {left:0},{top:0} h{height:0}: picture {cellRect} says {read}");
        if (read is null) return null;

        var core = new VendorRoll(label.Value.Text, read.Value, read.Percent);
        // A reading the catalog does not find plausible is dropped rather than kept as a guess.
        return VendorCatalog.Default.IsPlausible(core, VendorItemKind.Gear, null) ? core : null;
    }

    /// <summary>
    /// A box in <paramref name="frame"/>'s pixels, pulled inside its edges. Positions that
    /// lie outside the frame would throw.
    /// </summary>
    internal static PixelRect Clamp(BgraImage frame, double x, double y, double width, double height)
    {
        // Right and bottom are clamped no lower than left and top, so the width and height are
        // never negative; a box wholly outside the frame comes out empty.
        var left = (int)Math.Clamp(Math.Round(x), 0, frame.Width);
        var top = (int)Math.Clamp(Math.Round(y), 0, frame.Height);
        var right = (int)Math.Clamp(Math.Round(x + width), left, frame.Width);
        var bottom = (int)Math.Clamp(Math.Round(y + height), top, frame.Height);
        return new(left, top, right - left, bottom - top);
    }

    /// <summary>Whether the panel lacks the rolls this kind of item should show.</summary>
    internal static bool IsMissingRolls(VendorItemKind? kind, VendorPanelText panel) => kind switch
    {
        VendorItemKind.Gear or VendorItemKind.Weapon => panel.Core is null,
        VendorItemKind.Mod => panel.Core is null && panel.Attributes.Count == 0,
        _ => false,
    };

    /// <summary>The row whose text the panel is about, if the two agree about which one it is.</summary>
    internal static int PanelRow(IReadOnlyList<VendorItem> items, VendorPanelText panel)
    {
        // With no name on the panel, the highlighted row is the answer; -1 when nothing is
        // highlighted, which leaves every item without details.
        var selected = items.ToList().FindIndex(i => i.Selected);
        if (panel.Name is not { } named) return selected;

        var compact = VendorText.Normalize(named);
        var best = -1;
        var bestScore = int.MaxValue;
        for (var i = 0; i < items.Count; i++)
        {
            // The panel's name and the list's don't always agree about every character:
            // 暴君の共栄圏 against 暴君共栄圏. Containment is checked both ways, since
            // either name may be the long one.
            var candidate = VendorText.Normalize(items[i].Name);
            var score = compact.Contains(candidate, StringComparison.Ordinal)
                     || candidate.Contains(compact, StringComparison.Ordinal)
                        ? 0 : VendorText.Distance(candidate, compact);
            if (score < bestScore) (best, bestScore) = (i, score);
        }
        // Accept the closest name only within max(2, a fifth of its normalized length) edits: a
        // 5-character name needs distance 2 or less, a 20-character one 4 or less. Otherwise fall
        // back to the highlighted row, or -1 when none is.
        return best >= 0 && bestScore <= Math.Max(2, compact.Length / 5) ? best : selected;
    }

    internal static string Describe(IReadOnlyList<OcrTextLine> lines) =>
        string.Join(" | ", lines.Select(l => FormattableString.Invariant(
            $"{l.Text} ({l.Bounds.X:0.00},{l.Bounds.Y:0.00} {l.Bounds.Width:0.00}×{l.Bounds.Height:0.00})")));

    /// <summary>Lines whose bounds fall inside <paramref name="rect"/>, repositioned to it.</summary>
    internal static List<OcrTextLine> Within(IReadOnlyList<OcrTextLine> lines, PixelRect rect, BgraImage frame)
    {
        var inside = new List<OcrTextLine>();
        foreach (var line in lines)
        {
            var x = line.Bounds.X * frame.Width;
            var y = line.Bounds.Y * frame.Height;
            // Only a line's top-left corner is tested, so a line starting inside the rect is kept
            // even when it runs past its edge.
            if (x < rect.X || y < rect.Y || x >= rect.X + rect.Width || y >= rect.Y + rect.Height) continue;

            inside.Add(line with
            {
                Bounds = new((x - rect.X) / rect.Width, (y - rect.Y) / rect.Height,
                             line.Bounds.Width * frame.Width / rect.Width, line.Bounds.Height * frame.Height / rect.Height),
            });
        }
        return inside;
    }

    private static async Task<IReadOnlyList<OcrTextLine>> ReadCellAsync(
        BgraImage frame, PixelRect rect, double scale, IOcrEngine ocr, CancellationToken cancellationToken,
        double zoom = CellZoom, bool flatten = false, int copies = 1) =>
        (await ReadCellMappedAsync(frame, rect, scale, ocr, cancellationToken, zoom, flatten, copies)).Lines;

    /// <summary>
    /// Lines as read from the prepared cell, plus how to undo the geometry the
    /// reader introduced — crop size, zoom, padding — so a caller can cut the same pixels
    /// again rather than reasoning about where the numbers sit.
    /// </summary>
    internal sealed record CellRead(
        IReadOnlyList<OcrTextLine> Lines, PixelRect Rect, double ScaleX, double ScaleY, int Margin, int Width, int Height)
    {
        /// <summary>
        /// Bounds from the padded cell's reading, mapped back to the frame's pixels.
        /// </summary>
        public (double Left, double Top, double Width, double Height) ToFrame(NormalizedRect bounds) =>
            (Rect.X + (bounds.X * Width - Margin) / ScaleX,
             Rect.Y + (bounds.Y * Height - Margin) / ScaleY,
             bounds.Width * Width / ScaleX,
             bounds.Height * Height / ScaleY);
    }

    internal static async Task<CellRead> ReadCellMappedAsync(
        BgraImage frame, PixelRect rect, double scale, IOcrEngine ocr, CancellationToken cancellationToken,
        double zoom = CellZoom, bool flatten = false, int copies = 1)
    {
        // Cells under 4 pixels a side are not read; unit scale and size keep ToFrame from dividing
        // by zero.
        if (rect.Width < 4 || rect.Height < 4) return new([], rect, 1, 1, 0, 1, 1);

        var cell = ImageOps.Crop(frame, rect);
        // Undo the downscale by the requested zoom, kept between one and four times.
        var zoomed = Math.Clamp(zoom / scale, 1, 4);
        if (zoomed > 1.05) cell = ImageOps.Resize(cell, zoomed);
        // Per-axis ratios are taken from the resized size, so rounding in the resize is carried
        // into the mapping back to the frame.
        var scaleX = (double)cell.Width / rect.Width;
        var scaleY = (double)cell.Height / rect.Height;

        // The glyph prefix words are red mod text on near-black; flattening turns them
        // into dark text on a light field. Only the callers that ask for it pay for it.
        if (flatten) Flatten(cell);
        // Glowing text is read glyph by glyph; the same text printed several times side by
        // side gives the engine more to assemble a line from.
        if (copies > 1) cell = SideBySide(cell, copies);

        // The padding is at least 8 pixels, or a quarter of the cell height: a 60-pixel cell gets
        // 15 on every side. ToFrame subtracts the same margin.
        var margin = Math.Max(8, cell.Height / 4);
        var padded = ImageOps.Pad(cell, margin);
        return new(await ocr.RecognizeLinesAsync(padded, cancellationToken), rect, scaleX, scaleY, margin, padded.Width, padded.Height);
    }

    /// <summary>
    /// The image repeated side by side with gaps the same width as it is tall, so the
    /// engine keeps the copies apart. The gaps take the image's edge colour rather than
    /// black.
    /// </summary>
    internal static BgraImage SideBySide(BgraImage image, int copies)
    {
        var gap = image.Height;
        // Three copies of a 100×20 image with 20-pixel gaps make a 340×20 result.
        var result = BgraImage.Create(image.Width * copies + gap * (copies - 1), image.Height);
        var (b, g, r) = ImageOps.EdgeColor(image);
        // Fills the whole canvas with the edge colour as opaque BGRA pixels, so the gaps need no
        // separate pass.
        System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(result.Pixels.AsSpan())
            .Fill(b | (uint)g << 8 | (uint)r << 16 | 0xFF000000);
        for (var copy = 0; copy < copies; copy++)
            for (var y = 0; y < image.Height; y++)
                Buffer.BlockCopy(image.Pixels, y * image.Stride,
                    result.Pixels, y * result.Stride + copy * (image.Width + gap) * 4, image.Stride);
        return result;
    }

    /// <summary>
    /// Grey each pixel to its brightest channel, inverted, so glowing glyphs become a dark
    /// shape on a light field.
    /// </summary>
    private static void Flatten(BgraImage image)
    {
        var pixels = image.Pixels;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Alpha is left as it was; only the three colour channels are rewritten.
            var value = (byte)(255 - Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])));
            pixels[i] = pixels[i + 1] = pixels[i + 2] = value;
        }
    }

    /// <summary>
    /// Which rarity the row's border says, from the most colourful column of the probe.
    /// Null when the colour is not a rarity colour.
    /// </summary>
    internal static string? StripRarity(BgraImage frame, PixelRect probe)
    {
        if (probe.IsEmpty) return null;

        var best = (R: 0.0, G: 0.0, B: 0.0, Spread: 0.0);
        for (var x = probe.X; x < probe.X + probe.Width; x++)
        {
            double r = 0, g = 0, b = 0;
            var count = 0;
            // Every second row is sampled; each column is averaged before its spread is measured.
            for (var y = probe.Y; y < probe.Y + probe.Height; y += 2)
            {
                var i = (y * frame.Width + x) * 4;
                b += frame.Pixels[i]; g += frame.Pixels[i + 1]; r += frame.Pixels[i + 2]; count++;
            }
            (r, g, b) = (r / count, g / count, b / count);
            var spread = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
            // The column with the largest channel spread wins; an all-grey probe leaves it at zero
            // and is classified as black.
            if (spread > best.Spread) best = (r, g, b, spread);
        }
        return Loadouts.LoadoutReader.Classify(best.R, best.G, best.B) switch
        {
            Loadouts.TileRarity.HighEnd => "high_end",
            Loadouts.TileRarity.GearSet => "gearset",
            Loadouts.TileRarity.Exotic => "exotic",
            _ => null,
        };
    }

    /// <summary>
    /// Whether the probe strip is the purchase-highlight border rather than the row
    /// behind it. The border is saturated and bright where the row is dark and muted, so
    /// it needs no diff against an unselected render. Samples every second pixel.
    /// </summary>
    internal static bool IsHighlighted(BgraImage frame, PixelRect probe)
    {
        if (probe.IsEmpty) return false;

        var bordered = 0;
        var total = 0;
        for (var y = probe.Y; y < probe.Y + probe.Height; y += 2)
            for (var x = probe.X; x < probe.X + probe.Width; x += 2)
            {
                var i = (y * frame.Width + x) * 4;
                byte b = frame.Pixels[i], g = frame.Pixels[i + 1], r = frame.Pixels[i + 2];
                total++;
                // Counts warm, bright pixels: strong red, moderate green, low blue, red at least
                // 110 above blue.
                if (r > 200 && g > 110 && b < 140 && r - b > 110) bordered++;
            }
        // At least 60% of the samples must match; an empty sample count gives false.
        return total > 0 && bordered >= total * 0.6;
    }
}
