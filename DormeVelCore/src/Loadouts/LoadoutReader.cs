using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;

namespace DormeVel.Core.Loadouts;

/// Reads which weapons, gear pieces and skills are equipped out of a screenshot
/// of the inventory. Each tile's picture is matched on its edge map against the
/// reference pack's icons, at a few scales and cant angles, and the tile's
/// outline colour narrows down which icons are tried.
public sealed class LoadoutReader
{
    /// The score a best match has to reach to be taken as sure, and by how far
    /// it has to be in front of the runner-up.
    const double SureScore = 0.55;
    const double SureLead = 0.05;

    /// The cant angles every template is tried at.
    static readonly double[] Angles = [0, -4.4];

    /// The texture pack this reader matches against.
    public ReferencePack Pack => _pack;

    /// Reads every tile out of a captured frame and its OCR. Null when the
    /// screen is not the inventory (the layout could not be built).
    public async Task<LoadoutReading?> ReadAsync(BgraImage frame, IOcrEngine ocr, CancellationToken cancellationToken = default)
    {
        var lines = await ocr.RecognizeLinesAsync(frame, cancellationToken);
        var layout = InventoryLayout.Find(lines, frame.Width, frame.Height);

        return layout == null ? null : await Task.Run(() => Read(frame, layout, cancellationToken), cancellationToken);
    }

    /// <param name="frame">The full-frame capture.</param>
    /// <param name="layout">The layout previously derived from it (see <see cref="InventoryLayout.Find"/>).</param>
    /// <param name="cancellationToken">Cancels the tile reads.</param>
    public LoadoutReading Read(BgraImage frame, InventoryLayout layout, CancellationToken cancellationToken = default)
    {
        var slots = new SlotReading[InventoryLayout.Tiles.Count];
        // Each iteration writes only its own index, so the array needs no locking. Cancellation
        // stops new tiles from starting and throws OperationCanceledException.
        Parallel.For(0, slots.Length, new ParallelOptions { CancellationToken = cancellationToken },
            i => slots[i] = ReadTile(frame, layout, InventoryLayout.Tiles[i]));

        PreferWornSet(slots);

        // Only the five best matches per slot are kept in the reading. PreferWornSet runs before
        // this trim, so it still sees every match.
        return new LoadoutReading(DateTimeOffset.Now, [.. slots.Select(s => s with { Matches = [.. s.Matches.Take(5)] })]);
    }

    /// Reads one tile: its crop, whether it is selected, its rarity and every
    /// candidate's best edge-match score, grouped into matches.
    SlotReading ReadTile(BgraImage frame, InventoryLayout layout, InventoryTile tile)
    {
        var (x, y, w, h) = layout.ToFrame(tile.Tile);
        var crop = ImageOps.Crop(frame, ClampRect(frame, x, y, w, h));
        var selected = IsSelected(frame, x, y, w, h);

        // A skill's tile has no rarity outline, and a selected tile's is hidden
        // by the highlight.
        var isSkill = tile.Slot is LoadoutSlot.Skill1 or LoadoutSlot.Skill2;
        // Unknown makes Candidates try every rarity in the slot instead of narrowing it.
        var rarity = selected || isSkill ? TileRarity.Unknown : StripRarity(frame, layout, tile.Tile);

        var (px, py, pw, ph) = layout.ToFrame(tile.Picture);
        // Skills are sampled at full size and the rest at half. A 120-wide picture becomes a
        // 60-wide work image.
        int cw = (int)Math.Round(tile.Picture.Width * WorkScale(tile.Slot));
        int ch = (int)Math.Round(tile.Picture.Height * WorkScale(tile.Slot));
        var edges = EdgeMatcher.Edges(EdgeMatcher.Sample(frame, px, py, pw, ph, cw, ch));

        var scored = new List<(ReferenceItem Item, double Score)>();
        foreach (var item in Candidates(tile.Slot, rarity))
        {
            // This starts at -1 so that an item whose templates were all null still gets a score.
            // It then sorts below any real match.
            double best = -1;
            foreach (var fit in Fits(item.Kind))
            {
                foreach (var angle in Angles)
                {
                    if (TemplateFor(item, tile.Slot, cw, ch, fit, angle) is { } template)
                    {
                        best = Math.Max(best, EdgeMatcher.BestMatch(edges, template));
                    }
                }
            }
            scored.Add((item, best));
        }

        // Skills are grouped by their family, so every variant of one skill
        // counts as a single match.
        SlotMatch[] matches = [.. scored.GroupBy(s => isSkill ? s.Item.Family ?? s.Item.Id : s.Item.Id)
                                        .Select(g =>
                                        {
                                            var score = g.Max(s => s.Score);
                                            ReferenceItem[] items = [.. g.OrderByDescending(s => s.Score).Select(s => s.Item)];
                                            // Items are ordered by score, so items[0] is the
                                            // best-scoring piece and its names label the match.
                                            return new SlotMatch(isSkill ? g.Key : string.Join(" / ", items[0].Names), score, items);
                                        })
                                        .OrderByDescending(m => m.Score)];

        // A tile is sure only when its top match reaches 0.55 and leads the runner-up by at least
        // 0.05. So 0.60 against 0.56 is not sure, while a lone match of 0.55 is. An empty
        // candidate list is never sure.
        var sure = matches.Length != 0 && matches[0].Score >= SureScore
                   && (matches.Length == 1 || matches[0].Score - matches[1].Score >= SureLead);
        return new SlotReading(tile.Slot, rarity, selected, matches, sure, crop, null);
    }

    /// A gear-set tile that is not sure takes the set that at least two sure
    /// gear-set tiles were read as, the largest such set first, when one of its
    /// own matches holds a piece of that set within 0.1 of its best score.
    internal static void PreferWornSet(SlotReading[] slots)
    {
        for (int s = 0; s < slots.Length; s++)
        {
            var slot = slots[s];
            if (slot.Rarity != TileRarity.GearSet || slot.IsSure || slot.Best is not { } best)
            {
                continue;
            }

            // Only sure gear-set tiles with a family vote, and a family needs two of them. Groups
            // are tried largest first, so with two gloves-and-chest votes for one set and three
            // for another, the three-vote set is tried first. The first set the slot can accept
            // wins, and later ones are not tried.
            foreach (var set in slots.Where(o => o != slot && o.IsSure && o.Rarity == TileRarity.GearSet && o.Best?.Items[0].Family != null)
                                     .GroupBy(o => o.Best!.Items[0].Family!)
                                     .Where(g => g.Count() >= 2)
                                     .OrderByDescending(g => g.Count()))
            {
                var match = slot.Matches.FirstOrDefault(m => m.Items.Any(item => item.Family == set.Key));
                // A set's piece counts only when its match is within 0.1 of the slot's best. With
                // a best of 0.48, a set match of 0.39 is skipped and one of 0.40 is taken.
                if (match == null || match.Score < best.Score - 0.1)
                {
                    continue;
                }

                var tiles = string.Join(" and ", set.Select(o => o.Slot.ToString().ToLowerInvariant()));
                // The chosen match is moved to the front and the rest keep their order. IsSure is
                // left as it was, so the tile still counts as unsure.
                slots[s] = slot with { Matches = [match, .. slot.Matches.Where(m => m != match)], Note = $"Probably {set.Key}, like your {tiles}: the picture alone is close between a few." };
                break;
            }
        }
    }

    /// One work image per template, at one fit and angle. The first request
    /// derives it, and every later tile and screenshot reads the same image.
    readonly System.Collections.Concurrent.ConcurrentDictionary<(string Id, LoadoutSlot Slot, double Fit, double Angle), EdgeMatcher.Template?> _templates = new();

    ReferencePack _pack;

    /// <param name="pack">The texture reference pack (see ReferencePack.Load).</param>
    public LoadoutReader(ReferencePack pack)
    {
        _pack = pack;
    }

    /// The scale a slot's picture is sampled at before matching: skills at full
    /// size, everything else at half.
    static double WorkScale(LoadoutSlot slot) => slot is LoadoutSlot.Skill1 or LoadoutSlot.Skill2 ? 1 : 0.5;

    /// What is compared per tile: the pack items that can sit in the slot,
    /// narrowed by the tile's rarity where it was read.
    internal IEnumerable<ReferenceItem> Candidates(LoadoutSlot slot, TileRarity rarity) => slot switch
        {
            LoadoutSlot.Signature =>
                _pack.Items.Where(i => i.Kind == ReferenceKind.SignatureWeapon),
            LoadoutSlot.Primary or LoadoutSlot.Secondary or LoadoutSlot.Sidearm =>
                _pack.Items.Where(i => i.Kind == ReferenceKind.Weapon && i.WeaponClass == "Pistol" == (slot == LoadoutSlot.Sidearm)
                                       && (rarity switch
                                       {
                                           TileRarity.Unknown => true,
                                           TileRarity.Exotic => i.Rarity == "exotic",
                                           _ => i.Rarity != "exotic"
                                       })),
            LoadoutSlot.Skill1 or LoadoutSlot.Skill2 =>
                _pack.Items.Where(i => i.Kind == ReferenceKind.Skill),
            _ => _pack.Items.Where(i => i.Kind == ReferenceKind.Gear && i.Slot == slot.ToString().ToLowerInvariant()
                                     && (rarity switch
                                     {
                                         TileRarity.GearSet => i.Rarity == "gearset",
                                         TileRarity.HighEnd => i.Rarity is "high_end" or "named",
                                         TileRarity.Exotic => i.Rarity == "exotic",
                                         _ => true
                                     }))
        };

    /// The sizes a template is tried at, as fractions of the work image it is
    /// fitted into.
    static double[] Fits(ReferenceKind kind) => kind switch
    {
        ReferenceKind.Weapon => [0.62, 0.7, 0.78],
        ReferenceKind.SignatureWeapon => [0.78, 0.86, 0.94],
        ReferenceKind.Gear => [0.6, 0.7, 0.8, 0.9],
        _ => [0.5, 0.6, 0.7, 0.8, 0.9]
    };

    /// One template's work image for one fit and angle. Null when the template
    /// would not fit the work image or would be under 8 pixels. Cached per
    /// item, slot, fit and angle.
    EdgeMatcher.Template? TemplateFor(ReferenceItem item, LoadoutSlot slot, int cw, int ch, double fit, double angle)
    {
        // GetOrAdd may run Derive more than once when tiles race on the same key. Only one result
        // is kept, and a null result is cached too.
        return _templates.GetOrAdd((item.Id, slot, fit, angle), _ => Derive());

        EdgeMatcher.Template? Derive()
        {
            var image = item.Image;
            var scale = fit * Math.Min((double)cw / image.Width, (double)ch / image.Height);
            // The 2 extra pixels pad the warped image, so an edge at the border or a canted corner
            // is not cut off. With a 100x80 work image, a 200x100 icon and fit 0.7, scale is
            // 0.7*min(0.5,0.8)=0.35, giving a 72x37 template.
            int ww = (int)(image.Width * scale) + 2, wh = (int)(image.Height * scale) + 2;
            // A template larger than the work image cannot be slid over it. Below 8 pixels, too
            // few edges are left to score.
            if (ww > cw || wh > ch || ww < 8 || wh < 8)
            {
                return null;
            }

            return new(EdgeMatcher.Edges(EdgeMatcher.Warp(image, ww, wh, scale, angle)));
        }
    }

    /// Whether the tile is the selected one: more than half of a grid of
    /// samples over it shows the selection highlight's colour.
    static bool IsSelected(BgraImage frame, double x, double y, double w, double h)
    {
        int bright = 0, total = 0;
        // This grid is 8 rows by 15 columns, 120 samples in all. Stepping by a double may add or
        // drop an edge sample through rounding.
        for (double a = 0.15; a < 0.9; a += 0.1)
        {
            for (double b = 0.1; b < 0.95; b += 0.06)
            {
                var (r, g, blue) = Pixel(frame, x + b * w, y + a * h);
                total++;
                if (r > 220 && g is > 90 and < 160 && blue < 90)
                {
                    bright++;
                }
            }
        }
        // Integer division makes this a strict majority. With 120 samples, 61 must be bright.
        return bright > total / 2;
    }

    /// Reads a tile's rarity from its outline strip near the left edge.
    internal static TileRarity StripRarity(BgraImage frame, InventoryLayout layout, ReferenceRect tile)
    {
        // Average a patch rather than one pixel, so a single stray pixel does
        // not decide the colour.
        double r = 0, g = 0, b = 0;
        int n = 0;
        for (double y = 0.3; y <= 0.7; y += 0.05)
        {
            // These offsets are in layout units from the tile's left edge, not fractions of its
            // width like y.
            for (double x = 4; x <= 10; x += 2)
            {
                var (fx, fy, _, _) = layout.ToFrame(new(tile.X + x, tile.Y + y * tile.Height, 0, 0));
                var px = Pixel(frame, fx, fy);
                r += px.R; g += px.G; b += px.B;
                n++;
            }
        }
        return Classify(r / n, g / n, b / n);
    }

    /// Classifies an outline colour by hue. Dark or washed-out colours are
    /// Unknown.
    internal static TileRarity Classify(double r, double g, double b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        // Dark colours (max under 120) and grey ones (spread under 45% of max) are read as
        // Unknown. Because max is at least 120 here, the division never divides by zero.
        if (max < 120 || (max - min) / max < 0.45)
        {
            return TileRarity.Unknown;
        }

        // This is the standard RGB-to-hue formula. The +6 and %6 keep a red-max hue in [0,360).
        // Pure red (255,0,0) gives 0, which is Exotic.
        var hue = max == r ? 60 * (((g - b) / (max - min) + 6) % 6)
                  : max == g ? 60 * ((b - r) / (max - min) + 2)
                  : 60 * ((r - g) / (max - min) + 4);
        return hue switch
        {
            < 25 => TileRarity.Exotic,
            < 55 => TileRarity.HighEnd,
            >= 125 and < 175 => TileRarity.GearSet,
            >= 220 and < 300 => TileRarity.Other,
            _ => TileRarity.Unknown
        };
    }

    static (byte R, byte G, byte B) Pixel(BgraImage frame, double x, double y)
    {
        // The coordinates are clamped, so a sample that falls off the frame reads the nearest edge
        // pixel.
        int sx = Math.Clamp((int)x, 0, frame.Width - 1), sy = Math.Clamp((int)y, 0, frame.Height - 1);
        int i = sy * frame.Stride + sx * 4;
        // Pixels are stored in BGRA order, so red is at +2 and blue is at +0.
        return (frame.Pixels[i + 2], frame.Pixels[i + 1], frame.Pixels[i]);
    }

    static PixelRect ClampRect(BgraImage frame, double x, double y, double w, double h)
    {
        int x0 = Math.Clamp((int)x, 0, frame.Width - 1), y0 = Math.Clamp((int)y, 0, frame.Height - 1);
        // The far edge is clamped to at least one past the start, so the crop is never empty, even
        // when the rectangle lies wholly outside the frame.
        int x1 = Math.Clamp((int)(x + w), x0 + 1, frame.Width), y1 = Math.Clamp((int)(y + h), y0 + 1, frame.Height);
        return new(x0, y0, x1 - x0, y1 - y0);
    }
}

/// A prepared grayscale image, built once from the RGBA pack files.
public sealed class GrayImage
{
    /// <param name="pixels">Row-major, <c>width * height</c> values.</param>
    public GrayImage(int width, int height, float[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // A mismatched buffer would make row-major indexing read out of range, so it is rejected
        // here.
        if (pixels.Length != width * height)
        {
            throw new ArgumentException($"Expected {width * height} pixels for {width}x{height}, got {pixels.Length}.", nameof(pixels));
        }

        Width = width;
        Height = height;
        Pixels = pixels;
    }

    /// Pixel width.
    public int Width { get; }

    /// Pixel height.
    public int Height { get; }

    /// Row-major, <see cref="Width"/>×<see cref="Height"/> values.
    public float[] Pixels { get; }
}

public sealed record ReferenceItem(string Id, ReferenceKind Kind, IReadOnlyList<string> Names, string? Slot, string? Rarity,
    string? WeaponClass, string? Family, GrayImage Image, IReadOnlyList<string>? Slugs = null)
{

    /// The slug at the given index, or null when there is none.
    public string? SlugAt(int index) => Slugs is { } slugs && index < slugs.Count ? slugs[index] : null;
}
