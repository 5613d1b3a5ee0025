using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using DormeVel.Core.Imaging;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Ocr;

/// <summary>A recognized line of text: the string and where it sits in the scanned image.</summary>
public sealed record OcrTextLine(string Text, NormalizedRect Bounds);

/// <summary>Reads text out of an image. A boundary so OCR can be faked in tests.</summary>
public interface IOcrEngine
{
    /// <summary>Recognized text, one recognized line per output line.</summary>
    Task<string> RecognizeAsync(BgraImage image, CancellationToken cancellationToken = default);

    /// <summary>The recognized lines, each with its bounds and reading order kept.</summary>
    /// <remarks>
    /// Optional: engines that can't say where text is throw <see cref="NotSupportedException"/>.
    /// </remarks>
    Task<IReadOnlyList<OcrTextLine>> RecognizeLinesAsync(BgraImage image, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("This OCR engine doesn't say where text is.");
}

/// <summary>Pure parsing helpers for the quantity fragments OCR produces.</summary>
public static partial class ValueParsers
{
    /// <summary>
    /// Parses counts written as <c>value / total</c>. Tolerates separators
    /// (commas, dots, spaces) and OCR letter-for-digit confusion in the total.
    /// </summary>
    public static bool TryParseFraction(string text, out long value, out long total)
    {
        // Both outputs are 0 on every failure path, as out parameters require them to be assigned.
        value = total = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var match = Fraction().Match(text);
        if (!match.Success)
        {
            return false;
        }

        // Separators are stripped rather than read as decimals, so "1.234 / 5,000" gives 1234 and
        // 5000.
        var valueText = new string(match.Groups["value"].Value.Where(char.IsAsciiDigit).ToArray());
        // Letter repair applies only to the total, which the regex lets start with these
        // look-alikes. The value must start with a real digit.
        var totalText = new string(match.Groups["total"].Value.Select(c => c switch
        {
            'O' or 'o' or 'C' or 'c' => '0',
            'I' or 'l' or '|' => '1',
            _ => c,
        }).Where(char.IsAsciiDigit).ToArray());

        // Twelve digits stay far below long.MaxValue, so the parses cannot overflow. A total of 0,
        // or a value above the total, fails.
        return valueText.Length is > 0 and <= 12
            && totalText.Length is > 0 and <= 12
            && long.TryParse(valueText, out value)
            && long.TryParse(totalText, out total)
            && total > 0
            && value <= total;
    }

    /// <summary>
    /// The $ anchor takes the last fraction on the text, so leading labels are skipped.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<value>\d[\d ,.]*)\s*/\s*(?<total>[\dOoCcIl|][\dOoCcIl| ,.]*)\s*$")]
    private static partial System.Text.RegularExpressions.Regex Fraction();

    /// <summary>Parses a plain integer with OCR digit repair.</summary>
    public static bool TryParseInteger(string text, out long value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var digits = new System.Text.StringBuilder(text.Length);
        var negative = false;
        foreach (var raw in text.Trim())
        {
            if (char.IsAsciiDigit(raw))
            {
                digits.Append(raw);
                continue;
            }
            // Any non-digit before the first digit is dropped. A '-' directly before the digits
            // marks the number negative, since each earlier character resets the flag.
            if (digits.Length == 0)
            {
                negative = raw == '-';
                continue;
            }

            // Letter repair starts only after a digit has been seen, so a leading "O" or "l" is
            // not read as a digit.
            var c = raw switch
            {
                'O' or 'o' => '0',
                'I' or 'l' or '|' => '1',
                _ => raw,
            };
            if (char.IsAsciiDigit(c))
            {
                digits.Append(c);
            }
            else if (c is not (' ' or '\'' or ',' or '.'))
            {
                break;
            }
        }

        if (digits.Length == 0 || !long.TryParse(digits.ToString(), out value))
        {
            return false;
        }
        if (negative)
        {
            value = -value;
        }
        return true;
    }
}

/// <summary>
/// Offline OCR backed by the <c>Windows.Media.Ocr</c> engine.
/// </summary>
public sealed class WindowsOcrEngine : IOcrEngine
{
    private readonly OcrEngine _engine;

    private WindowsOcrEngine(OcrEngine engine)
    {
        _engine = engine;
    }

    public string LanguageTag => _engine.RecognizerLanguage.LanguageTag;

    /// <summary>Creates an engine for <paramref name="languageTag"/>, falling back to the user's installed languages.</summary>
    public static WindowsOcrEngine Create(string languageTag = "en-US")
    {
        OcrEngine? engine = null;
        if (!string.IsNullOrWhiteSpace(languageTag))
        {
            // Language throws on a malformed tag rather than returning null.
            var language = new Language(languageTag);
            if (OcrEngine.IsLanguageSupported(language))
            {
                engine = OcrEngine.TryCreateFromLanguage(language);
            }
        }

        // Reached when the tag is blank, unsupported, or TryCreateFromLanguage returns null.
        engine ??= OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException(
                "Windows can't read text in any language on this PC yet. Open Windows Settings → Time & language → Language & region, add English (or the language your game is in), then restart TelraNor Intel.");

        return new WindowsOcrEngine(engine);
    }

    public async Task<string> RecognizeAsync(BgraImage image, CancellationToken cancellationToken = default)
    {
        var (result, _, _) = await RecognizeCoreAsync(image, cancellationToken);
        return string.Join('\n', result.Lines.Select(line => line.Text));
    }

    public async Task<IReadOnlyList<OcrTextLine>> RecognizeLinesAsync(
        BgraImage image,
        CancellationToken cancellationToken = default)
    {
        var (result, width, height) = await RecognizeCoreAsync(image, cancellationToken);

        // The result reports the text angle, so each word's corners are rotated by it around
        // the image centre, and a line's bounds are the extremes of its words' corners.
        var angle = (result.TextAngle ?? 0) * Math.PI / 180.0;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        double cx = width / 2.0, cy = height / 2.0;

        var lines = new List<OcrTextLine>();
        foreach (var line in result.Lines)
        {
            // Skipping wordless lines keeps the MaxValue sentinels from becoming bounds.
            if (line.Words.Count == 0)
            {
                continue;
            }

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            foreach (var word in line.Words)
            {
                Rect rect = word.BoundingRect;
                foreach ((double px, double py) in new[]
                {
                    (rect.X, rect.Y),
                    (rect.X + rect.Width, rect.Y),
                    (rect.X, rect.Y + rect.Height),
                    (rect.X + rect.Width, rect.Y + rect.Height),
                })
                {
                    var ox = px - cx;
                    var oy = py - cy;
                    var x = cx + ox * cos - oy * sin;
                    var y = cy + ox * sin + oy * cos;
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                }
            }

            // Rotation can push corners outside the image. Clamping max against min keeps the
            // width and height non-negative.
            minX = Math.Clamp(minX, 0, width);
            minY = Math.Clamp(minY, 0, height);
            maxX = Math.Clamp(maxX, minX, width);
            maxY = Math.Clamp(maxY, minY, height);
            lines.Add(new OcrTextLine(
                line.Text,
                new NormalizedRect(minX / width, minY / height, (maxX - minX) / width, (maxY - minY) / height)));
        }

        return lines;
    }

    /// <summary>Downscales the image to the engine's size limit and runs recognition.</summary>
    private async Task<(OcrResult Result, double Width, double Height)> RecognizeCoreAsync(
        BgraImage image,
        CancellationToken cancellationToken)
    {
        var maximum = (int)OcrEngine.MaxImageDimension;
        if (image.Width > maximum || image.Height > maximum)
        {
            // The scale is the smaller ratio, so both sides fit. For example, 8000×2000 with a
            // limit of 4000 scales by 0.5 to 4000×1000.
            image = ImageOps.Resize(image, Math.Min((double)maximum / image.Width, (double)maximum / image.Height));
        }

        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            image.Pixels.AsBuffer(),
            BitmapPixelFormat.Bgra8,
            image.Width,
            image.Height,
            BitmapAlphaMode.Premultiplied);
        var result = await _engine.RecognizeAsync(bitmap).AsTask(cancellationToken);
        // The returned size is the scanned, possibly downscaled image, which the word coordinates
        // are measured in; the normalized bounds depend on that.
        return (result, image.Width, image.Height);
    }
}
