using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Tracking;

/// <summary>
/// Turns a captured frame into a <see cref="RegionReading"/> per OCR region: crop and upscale the
/// CPU-bound bitmap, ask the OCR engine for its text, and parse the integer. An integer region
/// parses with a fallback ladder: Windows OCR recovers unusual digits more reliably at some heights
/// than at others, so a first miss is re-read at increasing crop heights before giving up. Shared
/// by the live <see cref="Tracker"/> and the region designer, so what the designer previews is exactly
/// what the tracker reads.
/// </summary>
public sealed partial class RegionReader(IOcrEngine ocr)
{
    /// <summary>
    /// Extra crop heights tried, in order, when the configured rectangle's read misses.
    /// </summary>
    internal static readonly int[] FallbackHeights = [32, 64];

    /// <summary>
    /// Reads regions one after another in the order given, checking for cancellation before each.
    /// Readings line up one-to-one with the regions.
    /// </summary>
    public async Task<IReadOnlyList<RegionReading>> ReadAsync(
        BgraImage frame, IEnumerable<OcrRegion> regions, CancellationToken cancellationToken = default)
    {
        var readings = new List<RegionReading>();
        foreach (var region in regions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            readings.Add(await ReadAsync(frame, region, cancellationToken));
        }

        return readings;
    }

    /// <summary>
    /// Reads one region. A feed region with extra rects reads each of them as well and keeps the
    /// non-empty lines together for the feed parser. Any other region with extra rects falls back to
    /// the first of them that yields a value when its own read misses.
    /// </summary>
    public async Task<RegionReading> ReadAsync(BgraImage frame, OcrRegion region, CancellationToken cancellationToken = default)
    {
        // The configured rectangle is always read first. Extra rects are only read after it,
        // either as more feed lines or as fallbacks.
        var reading = await ReadAtAsync(frame, region, cancellationToken);
        if (region.Kind == RegionValueKind.Feed)
        {
            var also = region.AlsoAt;
            if (also is { Count: > 0 })
            {
                var lines = new List<string> { reading.Text };
                foreach (var bounds in also)
                    lines.Add((await ReadAtAsync(frame, region with { Bounds = bounds }, cancellationToken)).Text);
                // Empty reads are dropped before joining, so a blank rect adds no blank line to
                // the feed text.
                return reading with { Text = string.Join('\n', lines.Where(t => t.Length > 0)) };
            }
        }

        // Only a miss on the main rect triggers the extra rects. The first one that yields a value
        // wins, and later rects are never read.
        if (region.Kind != RegionValueKind.Feed && region.AlsoAt is { Count: > 0 } also2 && !HasValue(reading))
        {
            foreach (var bounds in also2)
            {
                var neighbour = await ReadAtAsync(frame, region with { Bounds = bounds }, cancellationToken);
                if (HasValue(neighbour))
                    return neighbour with { Region = region };
            }
        }

        return reading;
    }

    /// <summary>A number for an integer region; any text for the others.</summary>
    private static bool HasValue(RegionReading reading)
        => reading.Region.Kind == RegionValueKind.Integer ? reading.Number is not null : reading.Text.Length > 0;

    /// <summary>
    /// Parses an integer region's OCR text the way <see cref="ReadAtAsync"/> would: a plain integer
    /// region takes it outright, a fraction region keeps the numerator and also yields its
    /// denominator as <c>Total</c>.
    /// </summary>
    private static bool TryParse(OcrRegion region, string text, out long value, out long? total)
    {
        // Total stays null unless a fraction parses, so a plain integer reading never carries a
        // denominator.
        total = null;
        if (!region.Fraction)
            return ValueParsers.TryParseInteger(text, out value);

        var parsed = ValueParsers.TryParseFraction(text, out value, out var denominator);
        if (parsed)
            total = denominator;
        return parsed;
    }

    private async Task<RegionReading> ReadAtAsync(BgraImage frame, OcrRegion region, CancellationToken cancellationToken)
    {
        BgraImage processed;
        try
        {
            // A region the preprocessor rejects becomes a reading with the exception message in
            // place of an image. One bad rectangle therefore never stops the rest of the frame
            // from being read.
            processed = ImagePreprocessor.Apply(frame, region);
        }
        catch (ArgumentException ex)
        {
            return new RegionReading(region, string.Empty, null, null, ex.Message);
        }

        var text = (await ocr.RecognizeAsync(processed, cancellationToken)).Trim();

        // Text and feed regions keep their OCR text as it comes. Only integer regions go through
        // parsing and the retry ladder.
        if (region.Kind != RegionValueKind.Integer)
            return new RegionReading(region, text, null, processed);

        if (TryParse(region, text, out var value, out var total))
            return new RegionReading(region, text, value, processed, Total: total);

        // Windows OCR drops or mangles a digit on some HUD layouts at a height the fixed
        // preprocessing scale does too much or too little work on, and retrying the identical image
        // lands on the identical miss — so re-crop taller instead. No over-threshold word gate
        // applies here: an integer read must parse outright, so nothing retried can over-match.
        List<Func<BgraImage>> reads = [
            () => ImageOps.WithoutSeparators(processed),
        ];
        // Crops are built lazily, so taller crops are only made when every earlier attempt failed
        // to parse. With heights 32 and 64 that is at most three extra OCR calls.
        reads.AddRange(FallbackHeights.Select(height =>
            (Func<BgraImage>)(() => ImageOps.WithoutSeparators(
                ImagePreprocessor.ApplyAtHeight(frame, region, height)))));

        foreach (var crop in reads)
        {
            var retried = (await ocr.RecognizeAsync(crop(), cancellationToken)).Trim();
            if (TryParse(region, retried, out var retriedValue, out var retriedTotal))
                return new RegionReading(region, retried, retriedValue, processed, Total: retriedTotal);
        }

        // When every retry misses, the first OCR text is returned, not the text of the last retry.
        return new RegionReading(region, text, null, processed);
    }
}
