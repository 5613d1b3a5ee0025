using DormeVel.Core.Imaging;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;
using DormeVel.Core.Vendors;

namespace DormeVel.Tests.Core;

/// <summary>
/// Stands in for Windows OCR: each line of text is painted on the frame as a patch of its own colour,
/// and whatever image it is given - the frame, or a crop of it zoomed and padded - reads as the lines
/// whose patches show in it, where they show. A flattened crop has lost the colours and reads as nothing.
/// </summary>
internal sealed class PatchOcr : IOcrEngine
{
    private readonly Dictionary<uint, string> _lines = [];

    /// <summary>Paints a line of text as a patch at (x, y).</summary>
    public void Write(BgraImage frame, int x, int y, int width, int height, string text)
    {
        // Blue and green 40 mark a patch, and red tells them apart; blurred edges never keep 40.
        var red = (byte)(60 + _lines.Count);
        _lines.Add(40u | 40u << 8 | (uint)red << 16, text);
        Fill(frame, x, y, width, height, (red, 40, 40));
    }

    public Task<string> RecognizeAsync(BgraImage image, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public Task<IReadOnlyList<OcrTextLine>> RecognizeLinesAsync(BgraImage image, CancellationToken cancellationToken = default)
    {
        var boxes = new Dictionary<uint, (int Left, int Top, int Right, int Bottom)>();
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
            {
                var key = BitConverter.ToUInt32(image.Pixels, (y * image.Width + x) * 4) & 0xFFFFFF;
                if (!_lines.ContainsKey(key)) continue;
                boxes[key] = boxes.TryGetValue(key, out var b)
                    ? (Math.Min(b.Left, x), Math.Min(b.Top, y), Math.Max(b.Right, x), Math.Max(b.Bottom, y))
                    : (x, y, x, y);
            }
        return Task.FromResult<IReadOnlyList<OcrTextLine>>(boxes.Select(b => new OcrTextLine(_lines[b.Key], new NormalizedRect(
            (double)b.Value.Left / image.Width, (double)b.Value.Top / image.Height,
            (double)(b.Value.Right - b.Value.Left + 1) / image.Width, (double)(b.Value.Bottom - b.Value.Top + 1) / image.Height))).ToList());
    }

    public static void Fill(BgraImage frame, int x, int y, int width, int height, (byte R, byte G, byte B) colour)
    {
        for (var row = y; row < y + height; row++)
            for (var column = x; column < x + width; column++)
                (frame.Pixels[(row * frame.Width + column) * 4 + 2], frame.Pixels[(row * frame.Width + column) * 4 + 1], frame.Pixels[(row * frame.Width + column) * 4]) = colour;
    }

    /// <summary>The first shipped template of each char, read as VendorDigits.Load reads them.</summary>
    private static readonly Dictionary<char, byte[]> Glyphs = LoadGlyphs();

    private static Dictionary<char, byte[]> LoadGlyphs()
    {
        using var reader = new BinaryReader(typeof(VendorDigits).Assembly.GetManifestResourceStream("DormeVel.Core.Vendors.digits.bin")!);
        return Enumerable.Range(0, reader.ReadInt32())
            .Select(_ => (Char: (char)reader.ReadUInt16(), Pixels: reader.ReadBytes(VendorDigits.GlyphWidth * VendorDigits.GlyphHeight)))
            .ToList().DistinctBy(g => g.Char).ToDictionary(g => g.Char, g => g.Pixels);
    }

    /// <summary>
    /// Draws a number white on the frame in the shipped glyphs, 40 pixels tall: a digit or '%' at twice
    /// its template's 12x20, the '+' a centred square of 70% of that height, '.' or ',' a small square.
    /// </summary>
    public static void DrawNumber(BgraImage frame, int x, int y, string text)
    {
        foreach (var c in text)
        {
            if (c is '.' or ',')
            {
                Fill(frame, x, y + 34, 6, 6, (255, 255, 255));
                x += 12;
                continue;
            }
            var (width, height, top) = c == '+' ? (28, 28, y + 6) : (24, 40, y);
            for (var row = 0; row < height; row++)
                for (var column = 0; column < width; column++)
                {
                    var v = Glyphs[c][row * 20 / height * 12 + column * 12 / width];
                    Fill(frame, x + column, top + row, 1, 1, (v, v, v));
                }
            x += width + 6;
        }
    }
}
