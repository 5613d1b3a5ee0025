using DormeVel.Core.Events;
using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;

namespace DormeVel.Core.Regions;

/// <summary>
/// The HUD's layout follows its own sizing setting, not the monitor: a run with DPI scaling renders with the
/// same physical text as one without, just spread over a different share of the screen, so every stored
/// fraction is wrong by the scaling factor. The elements sit at one fixed spot in that layout, so each frame's
/// own text moves every element proportionally for that frame.
/// </summary>
public static class HudLocator
{
    /// <summary>
    /// 16:9 width over height; aspect ratios within 0.01 of this count as the reference shape and
    /// keep the preset unchanged.
    /// </summary>
    public const double ReferenceAspect = 1.7777777777777777;

    /// <summary>A little under one HUD-scaling step: steps of 0.1 differ by two-sevenths of their value.</summary>
    private const double ScaleTolerance = 0.15;

    /// <summary>
    /// Fewer measured pickup lines than this give too thin a sample for a median, so the sizing
    /// stays at 1.
    /// </summary>
    public const int MinScaleLines = 3;

    /// <summary>
    /// A real experience total is at least this large; smaller fractions on the upper right are
    /// taken for other counters.
    /// </summary>
    private const long MinXpTotal = 10_000;
    /// <summary>
    /// Fixed vertical band, as fractions of the frame, that the pickup region takes while the card
    /// covers the chat; top 0.700, bottom 0.945, so height 0.245.
    /// </summary>
    private const double ChatHiddenTop = 0.700;
    private const double ChatHiddenBottom = 0.945;

    /// <summary>Lines of one stack sit about one and a half of their own height apart; neighbours further off are
    /// other elements that merely share the column.</summary>
    private const double MaxLineGap = 4.0;

    /// <summary>
    /// Expected XP line height as a fraction of frame height; it doubles as the XP anchor's line
    /// height.
    /// </summary>
    private const double XpLineHeight = 0.0111;

    /// <summary>The lowest line of a content-sized stack, and its real line height.</summary>
    private sealed record Anchor(double Left, double LineHeight);

    /// <summary>
    /// Left edge and line height of each stack in the reference 16:9 layout at sizing 1.
    /// </summary>
    private static readonly Anchor PickupAnchor = new(0.056, 0.0142);
    private static readonly Anchor ChatAnchor = new(0.031, 0.0131);
    private static readonly Anchor XpAnchor = new(0.700, XpLineHeight);

    /// <summary>
    /// Splitting the screen evenly leaves the network monitor's text on the left - the same client on a
    /// 3840x2400 and a 2560x1600 reads as a narrow strip on the wide one.
    /// </summary>
    public static RegionProfile FitToAspect(RegionProfile preset, int width, int height)
    {
        // A zero height gives infinity or NaN here; neither is within 0.01 of the reference, so
        // every box gets refitted.
        var aspect = (double)width / height;
        if (Math.Abs(aspect - ReferenceAspect) < 0.01)
        {
            return preset;
        }

        return preset with
        {
            Regions = preset.Regions.Select(r => r with
            {
                Bounds = Fit(r.Bounds, aspect),
                AlsoAt = r.AlsoAt?.Select(b => Fit(b, aspect)).ToList(),
            }).ToList(),
        };
    }

    /// <summary>
    /// Narrows boxes by reference/actual aspect and keeps them tied to their nearest side: left
    /// third by its left edge, right third by its right edge, middle by its centre. On 16:10 the
    /// factor is 1.778/1.6 = 1.111, so a 0.1-wide box widens to 0.111.
    /// </summary>
    private static NormalizedRect Fit(NormalizedRect box, double aspect)
    {
        var factor = ReferenceAspect / aspect;
        var width = box.Width * factor;
        var center = box.X + box.Width / 2;
        var x = center < 0.4 ? box.X * factor
            : center > 0.6 ? 1 - (1 - box.X - box.Width) * factor - width
            : 0.5 + (center - 0.5) * factor - width / 2;

        return box with { X = x, Width = width };
    }

    public sealed record Found(
        IReadOnlyList<OcrTextLine>? Pickups,
        IReadOnlyList<OcrTextLine>? Chat,
        OcrTextLine? Xp)
    {
        /// <summary>
        /// True when at least one element was found; Locate moves only the regions whose element is
        /// non-null.
        /// </summary>
        public bool Any => Pickups is not null || Chat is not null || Xp is not null;
    }

    /// <summary>
    /// Only vertical position and column are used: the words do not matter. The monitor is told apart by being
    /// recognisable (the chat is not, and would here feed a location), the XP by its reading.
    /// </summary>
    public static Found Find(IReadOnlyList<OcrTextLine> lines)
    {
        // One recognised pickup is enough to seed a column, but Feed then needs a second line or
        // an item line.
        var pickups = Feed(
            lines.Where(l => Center(l) < 0.5 && IsPickup(l.Text)).ToList(),
            minimum: 1, requireItem: true);
        // Chat needs at least two lines in a run, because a single "received"-like word is too
        // weak a signal.
        var chat = Feed(lines.Where(l => Center(l) < 0.5 && IsChat(l.Text)).ToList(), 2, false);

        // Only the top quarter and right half are searched; the topmost candidate wins, and done
        // must not exceed total.
        var xp = lines.Where(l => l.Bounds.Y < 0.25 && Center(l) > 0.5 && IsXpSized(l)
                                  && ValueParsers.TryParseFraction(l.Text, out var done, out var total)
                                  && total >= MinXpTotal && done <= total)
            .OrderBy(l => l.Bounds.Y)
            .FirstOrDefault();

        return new Found(pickups, chat, xp);
    }

    private static double Center(OcrTextLine line) => line.Bounds.X + line.Bounds.Width / 2;

    /// <summary>The game draws every element at a fixed pixel size, so the line height of real text is known
    /// before it is read - this rejects full-height menu lines that a loose height band would let through.</summary>
    private static bool IsXpSized(OcrTextLine line)
    {
        var height = line.Bounds.Height;
        // Accepts heights between 0.6 and 1.6 times XpLineHeight (0.0111).
        return height > 0.00666 && height < 0.01776;
    }

    /// <summary>
    /// The card hides the whole centre stack, so its lines are not a usable reference. The card also hides most
    /// but not all of the chat, and the one line it leaves beside its own lower edge can be matched as a pickup;
    /// keeping them apart is only safe because that ambiguous sliver cannot fool this band.
    /// </summary>
    public static NormalizedRect ChatHiddenPickups(NormalizedRect pickups)
        => pickups with { Y = ChatHiddenTop, Height = ChatHiddenBottom - ChatHiddenTop };

    /// <summary>
    /// Only what actually parses passes: the monitor keeps feeding after a notice scrolls clear, and a stale
    /// line sitting on the seed's column merges notices that never belonged together. Parsing is what the
    /// pipeline does next, so nothing is asked that the reader does not ask itself.
    /// </summary>
    private static bool IsPickup(string text)
    {
        var parsed = EventParser.Parse(FeedType.Notifications, text);
        return parsed?.Kind is GameEventKind.Item or GameEventKind.Key or GameEventKind.Resource;
    }

    private static bool IsChat(string text)
        => text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(word =>
        {
            // Only the last eight characters are compared, so a name glued to the word still
            // matches; endings of six or seven letters are also allowed, within an edit distance
            // of 2.
            var ending = word.Length > 8 ? word[^8..] : word;
            return ending.Length >= 6
                   && TextSimilarity.Distance(ending.ToLowerInvariant(), WordReceived) <= 2;
        });

    private const string WordReceived = "received";

    /// <summary>
    /// The card covers the upper part of the column, so the stack is taken from its lower end - but a stale
    /// line (one whose entry scrolled off) sits above the seed sometimes, and must not be glued onto the
    /// stack: it once made a 55px upward slot read as if the HUD had shrunk.
    /// </summary>
    private static IReadOnlyList<OcrTextLine>? Feed(List<OcrTextLine> matches, int minimum, bool requireItem)
    {
        // An empty match list means the element is absent, not a run of zero.
        if (matches.Count == 0)
        {
            return null;
        }

        // Among the column's own seeds the largest run wins - a bigger left foot sweeps up stray lines of
        // other elements' text and must not beat the real stack once those migrate to their own pass.
        List<OcrTextLine>? best = null;
        foreach (var seed in matches)
        {
            var lineHeight = seed.Bounds.Height;
            // A column holds lines that start within 2.5 line heights of the seed and whose height
            // is within half of the seed's.
            var column = matches.Where(l => Math.Abs(l.Bounds.X - seed.Bounds.X) < lineHeight * 2.5
                                           && Math.Abs(l.Bounds.Height - lineHeight) < lineHeight * 0.5)
                .OrderBy(l => l.Bounds.Y).ToList();

            var run = new List<OcrTextLine> { seed };
            // Walks upward from the seed, nearest first, and stops at the first gap wider than
            // MaxLineGap line heights.
            foreach (var above in column.Where(l => l.Bounds.Y < seed.Bounds.Y).Reverse())
            {
                if (run[0].Bounds.Y - above.Bounds.Y > lineHeight * MaxLineGap)
                {
                    break;
                }

                run.Insert(0, above);
            }

            foreach (var below in column.Where(l => l.Bounds.Y > seed.Bounds.Y))
            {
                if (below.Bounds.Y - run[^1].Bounds.Y > lineHeight * MaxLineGap)
                {
                    break;
                }

                run.Add(below);
            }

            // Strictly greater keeps the first seed on ties, so the result follows the input
            // order.
            if (best is null || run.Count > best.Count)
            {
                best = run;
            }
        }

        // A recognised pickup line needs company: the web monitor duplicates the whole feed into the top bar in
        // notification type, so a player's chat line alone would otherwise be taken for a column of this game.
        return best!.Count >= minimum && (best.Count >= 2 || !requireItem
                                          || best.Any(l => EventParser.Parse(FeedType.Notifications, l.Text)?.Kind
                                                           == GameEventKind.Item))
            ? best
            : null;
    }

    /// <summary>
    /// The line height gives the sizing directly: the game draws a line at one pixel size per sizing step, so
    /// the measured line height is the exact ratio. Fewer lines than <see cref="MinScaleLines"/> leave the
    /// sizing unchanged.
    /// </summary>
    public static double Scale(IReadOnlyCollection<double> pickupLineHeights)
    {
        if (pickupLineHeights.Count < MinScaleLines)
        {
            return 1;
        }

        // The median line height damps single misread lines; for even counts the upper of the two
        // middle values is taken.
        var measured = pickupLineHeights.Order().ElementAt(pickupLineHeights.Count / 2)
                       / PickupAnchor.LineHeight;
        // Values within 0.15 of 1 snap to exactly 1, so Move's round-trip check can apply;
        // anything else is limited to 0.5-2.0.
        return Math.Abs(measured - 1) < ScaleTolerance ? 1 : Math.Clamp(measured, 0.5, 2.0);
    }

    /// <summary>
    /// A column owns its own boxes, and the monitor's status box is keyed to a different corner than its log -
    /// moving both to one spot cuts the status line in half. Regions without found text are only resized.
    /// </summary>
    public static RegionProfile Locate(RegionProfile fitted, Found found, double scale, int width, int height)
    {
        // Width over height; used both to refit the anchor and to turn the vertical gap into a
        // horizontal margin.
        var aspect = width / (double)height;

        var moved = fitted.Regions.Select(region =>
        {
            if (region is { Kind: RegionValueKind.Feed, Feed: FeedType.Notifications } && found.Pickups is not null)
            {
                return Move(region, found.Pickups, PickupAnchor, aspect, scale);
            }

            if (region is { Kind: RegionValueKind.Feed, Feed: FeedType.Chat } && found.Chat is not null)
            {
                return Move(region, found.Chat, ChatAnchor, aspect, scale);
            }

            if (region.Kind == RegionValueKind.Integer && region.Fraction && found.Xp is not null)
            {
                return Move(region, [found.Xp], XpAnchor, aspect, scale);
            }

            // Regions with nothing found only grow or shrink about their own centre.
            return scale != 1 ? region with { Bounds = Resize(region.Bounds, scale) } : region;
        }).ToList();

        return fitted with { Regions = moved };
    }

    /// <summary>
    /// A picked-up line disappears and the old one joins upward - the stack is anchored by its newest line,
    /// which always carries the element's own string. The repeatable-quest card ("Daily quest ... Remaining
    /// 77/98") is taller and extends upward past everything else on the column, and anchoring on the stack's
    /// extremes once shrank every profile to a postage stamp.
    /// </summary>
    public static OcrTextLine Newest(IReadOnlyList<OcrTextLine> lines)
        => lines.MaxBy(l => l.Bounds.Y + l.Bounds.Height)!;

    private static OcrRegion Move(OcrRegion region, IReadOnlyList<OcrTextLine> lines, Anchor anchor, double aspect,
        double scale)
    {
        var old = region.Bounds;

        // Putting the origin back on the profile's own spot turns the sizing factor off by itself: the stack is
        // mapped the same way it is normalised on screen, and the two only ever round one way apart.
        var oldLeft = Fit(new NormalizedRect(anchor.Left, 0, 0, 0), aspect).X;
        // Keeps the region's offset from its anchor, scaled, but measured from the stack's real
        // left edge.
        var left = lines.Min(l => l.Bounds.X) + (old.X - oldLeft) * scale;

        // An unscaled stack must round trip unchanged: the locator is ~1px imprecise, and every motion tick
        // committed that little the HUD's elements did not move, reflowed, or get zeroed. A few device pixels
        // is spare in every crop margin and clearly above the sub-pixel round trip it exists to absorb.
        if (scale == 1 && Math.Abs(left - old.X) < 0.005)
        {
            left = old.X;
        }

        var width = old.Width * scale;
        var height = old.Height * scale;

        var newest = Newest(lines).Bounds;
        var gap = newest.Height * 0.5;
        // Begins centred on the old box and is shifted only if the newest line falls outside it.
        var top = old.Y + (old.Height - height) / 2;

        // Anchor on the newest line's own bottom: its text belongs to the element, so a merged or stale line
        // above it can never pull the box off its vertical place.
        if (newest.Y + newest.Height > top + height)
        {
            // Leaves half a line of space below the newest line.
            top = newest.Y + newest.Height + gap - height;
        }

        if (newest.Y < top)
        {
            top = newest.Y - gap;
        }

        // Engine labels vary in length between quest states ("Build 2 (...) Spruces", "BUILD 1 (...)
        // SpruceBowls") - a box fitted to the recognised stretch lets the shorter label drop its first
        // letter, so a feed keeps the box it was calibrated to.
        var right = lines.Max(l => l.Bounds.X + l.Bounds.Width);
        // Widens only when the text runs past the calibrated width, plus a margin of half a line
        // converted to width units.
        var boxRight = right > left + width
            ? right + gap / aspect
            : left + width;

        return region with { Bounds = Clamp(new NormalizedRect(left, top, boxRight - left, height)) };
    }

    /// <summary>The fixed spots are not tied to how many lines the column holds.</summary>
    private static NormalizedRect Resize(NormalizedRect box, double scale)
    {
        var w = box.Width * scale;
        var h = box.Height * scale;
        return Clamp(new NormalizedRect(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h));
    }

    /// <summary>
    /// Keeps everything within the image: an out-of-range box would be clipped by the cropper at read time,
    /// so a skipped field looks identical to legitimately missing data.
    /// </summary>
    private static NormalizedRect Clamp(NormalizedRect box)
    {
        var x = Math.Clamp(box.X, 0.0, 1.0);
        var y = Math.Clamp(box.Y, 0.0, 1.0);
        // Right and bottom are never less than the clamped origin, so width and height are never
        // negative.
        var right = Math.Clamp(box.X + box.Width, x, 1.0);
        var bottom = Math.Clamp(box.Y + box.Height, y, 1.0);

        // Five decimals keeps the saved profile readable and reproducible.
        return new NormalizedRect(Round(x), Round(y), Round(right - x), Round(bottom - y));
    }

    private static double Round(double value) => Math.Round(value, 5);
}
