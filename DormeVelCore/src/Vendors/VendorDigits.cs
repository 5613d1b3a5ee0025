using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DormeVel.Core.Imaging;

namespace DormeVel.Core.Vendors;

/// <summary>
/// One read off a digit box: the digits after its opening '+', and whether a '%' closed them,
/// in which case the value is read in tenths.
/// </summary>
public sealed record VendorDigitsRead(string Digits, bool Percent, double Score)
{
    /// <summary>
    /// Percent reads are stored without their decimal point, so "125" with a '%' is 12.5.
    /// </summary>
    public double Value => double.Parse(Digits, System.Globalization.CultureInfo.InvariantCulture) / (Percent ? 10 : 1);
}

/// <summary>
/// Cuts a digit box into glyph crops and names each one by correlating it against a set of glyph
/// templates. Pieces under half the band's height are passed over, and the '+' that opens the
/// number marks where the readable digits start.
/// </summary>
public sealed class VendorDigits
{
    /// <summary>The shape every crop is resampled to, digits and the letters told apart alike.</summary>
    public const int GlyphWidth = 12, GlyphHeight = 20;
    const int WorkHeight = 100;

    /// <summary>
    /// The lowest correlation a piece scores to count as anything, out of the nineties a clean
    /// glyph reaches, and the lead it needs over the next best char. Under it the '+' hunt fails
    /// and the box reads as nothing at all.
    /// </summary>
    const double MinScore = 0.8, MinLead = 0.02;

    /// <summary>
    /// Every cut begins at Otsu; lower shares of it join what the crop's matting left torn.
    /// </summary>
    static readonly float[] ThresholdShares = [1f, 0.8f, 0.6f, 0.45f];

    readonly IReadOnlyList<VendorGlyph> _templates;
    public VendorDigits(IReadOnlyList<VendorGlyph> templates) => _templates = templates;

    /// <summary>The digit templates the game ships against, embedded in the assembly.</summary>
    public static VendorDigits Default => Embedded.Value;

    /// <summary>
    /// Built once on first use and shared; a missing resource throws on every access to Default.
    /// </summary>
    static readonly Lazy<VendorDigits> Embedded = new(() =>
    {
        // The templates are embedded so every runtime identifies the boxes the same, instead of
        // each reading a file dropped next to its executable.
        using var resource = typeof(VendorDigits).Assembly
            .GetManifestResourceStream("DormeVel.Core.Vendors.digits.bin")
            ?? throw new InvalidOperationException("The digit templates aren't in the assembly.");
        return Load(resource);
    });

    /// <summary>Null when the box holds no legible read.</summary>
    public VendorDigitsRead? Read(BgraImage frame, PixelRect rect)
    {
        var work = Prepare(frame, rect);
        if (work == null) return null;

        // Every share of the Otsu cut of the whole box is read apart, and the best-scoring read wins.
        var otsu = Otsu(work.Pixels);
        VendorDigitsRead? best = null;
        foreach (var share in ThresholdShares)
            if (Read(Pieces(work, otsu * share)) is { } read && (best == null || read.Score > best.Score)) best = read;

        return best;
    }

    VendorDigitsRead? Read(List<VendorGlyphPiece> pieces)
    {
        if (pieces.Count == 0) return null;
        var band = pieces.Max(p => p.Height);

        // The number opens on a '+': the last confident one is where the read starts, and a
        // confident digit before it means the '+' sits inside another number.
        var glyphs = pieces.Select(p => (Piece: p, Mark: p.Height < band * 0.5, Glyph: p.Height < band * 0.5 ? default((char Char, double Score, bool Confident)) : Classify(p))).ToList();
        // Only full-height pieces can be the '+'; the last confident one wins, so a '+' printed
        // earlier in the box never starts the read.
        var start = glyphs.FindLastIndex(g => !g.Mark ? g.Glyph.Char == '+' && g.Glyph.Confident : false);
        if (start < 0) return null;

        if (start > 0)
        {
            // The nearest full-height piece left of the '+' decides it: a confident digit there
            // means this '+' is part of a longer number, and the whole box reads as nothing.
            var before = glyphs.Take(start).LastOrDefault(g => !g.Mark);
            if (!before.Mark && before.Glyph.Confident && char.IsAsciiDigit(before.Glyph.Char)) return null;
        }

        // What follows the '+' is the number's digits, closed by a '%' on a percentage.
        var digits = new List<char>();
        bool percent = false;
        double confidence = glyphs[start].Glyph.Score;
        for (var i = start + 1; i < glyphs.Count; i++)
        {
            var (piece, mark, glyph) = glyphs[i];
            if (mark) continue;

            // The '%' ends the read at once, so anything after it is never looked at.
            if (glyph.Char == '%' && glyph.Confident) { percent = true; confidence = Math.Min(confidence, glyph.Score); break; }
            if (!char.IsAsciiDigit(glyph.Char) || !glyph.Confident)
            {
                // Anything else ends the number when it stands a gap apart from the digits
                // already read; touching them, it spoils the read.
                var last = glyphs[i - 1];
                // A gap of 30% of the band, e.g. 30 work pixels on a 100-pixel band, separates a
                // trailing word from the digits; a stray piece with no digits yet, or one right
                // after a mark, spoils the read.
                if (digits.Count >= 1 && !last.Mark && piece.Left - last.Piece.Right >= band * 0.3) break;
                return null;
            }

            digits.Add(glyph.Char);
            confidence = Math.Min(confidence, glyph.Score);
        }
        // A percentage needs two digits since it is read in tenths; a bare '+' with no digits is
        // no read.
        if (digits.Count < (percent ? 2 : 1)) return null;

        return new VendorDigitsRead(new string(digits.ToArray()), percent, confidence);
    }

    /// <summary>The box's glyph crops off the brightest channel at its Otsu cut.</summary>
    public static IReadOnlyList<VendorGlyphPiece> Cut(BgraImage frame, PixelRect rect)
    {
        var work = Prepare(frame, rect);
        return work == null ? new List<VendorGlyphPiece>() : Pieces(work, Otsu(work.Pixels));
    }

    /// <summary>Null on a box too small to work.</summary>
    static WorkImage? Prepare(BgraImage frame, PixelRect rect)
    {
        if (rect.Width < 4 || rect.Height < 4) return null;

        // Scale the whole box into one work grid, off its brightest channel rather than BT.601's
        // luma, so coloured digits keep their contrast against a dark backdrop.
        var scale = Math.Clamp(WorkHeight / (double)rect.Height, 1, 8);
        int width = (int)(rect.Width * scale), workH = (int)(rect.Height * scale);

        // Resampled straight to the scaled grid, so every later step works in work-grid pixels.
        var pixels = Brightest(frame, rect, width, workH);

        // A bright top and bottom row means dark digits on a light backdrop: invert them bright.
        var border = (pixels.Take(width).Sum() + pixels.TakeLast(width).Sum()) / (2 * width);
        // 0.72 is the mean brightness over the top and bottom rows above which the backdrop counts
        // as light.
        if (border > 0.72)
            for (var i = 0; i < pixels.Length; i++) pixels[i] = 1 - pixels[i];
        return new WorkImage(pixels, width, workH);
    }

    /// <summary>Cuts one work image into glyph pieces at the given threshold.</summary>
    static List<VendorGlyphPiece> Pieces(WorkImage work, float threshold)
    {
        var (pixels, width, _) = work;
        var h = pixels.Length / width;
        var seen = new bool[pixels.Length];
        var bodies = new List<Box>();
        var stack = new Stack<int>();
        for (var seed = 0; seed < pixels.Length; seed++)
        {
            // Strictly above the threshold counts as ink; a pixel equal to it is backdrop.
            if (seen[seed] || pixels[seed] <= threshold) continue;

            seen[seed] = true;
            stack.Push(seed);
            var box = new Box(seed % width, seed / width, seed % width, seed / width);
            bool touchesEdge = false;
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                int x = i % width, y = i / width;
                // The bounding box grows with each popped pixel; four-neighbour flood fill, so
                // diagonal touches start separate bodies.
                box = new Box(Math.Min(box.Left, x), Math.Min(box.Top, y), Math.Max(box.Right, x), Math.Max(box.Bottom, y));
                touchesEdge |= x == 0 || y == 0 || x == width - 1 || y == h - 1;

                void EnqueueNeighbor(int next)
                {
                    if (seen[next] || pixels[next] <= threshold) return;
                    seen[next] = true;
                    stack.Push(next);
                }
                if (x > 0) EnqueueNeighbor(i - 1);
                if (x < width - 1) EnqueueNeighbor(i + 1);
                if (y > 0) EnqueueNeighbor(i - width);
                if (y < h - 1) EnqueueNeighbor(i + width);
            }

            // Edge-touching bodies are dropped as backdrop or clipped shapes, and a body more than
            // four heights plus eight wide counts as a bar or underline, not a glyph.
            if (!touchesEdge && box.Width >= 2 && box.Height >= 2 && box.Width <= box.Height * 4 + 8)
                bodies.Add(box);
        }
        if (bodies.Count == 0) return [];

        // Digits sit on one band: keep the bodies whose rows overlap the tallest's for at least
        // 30% of the shorter one's height, left to right.
        var tallest = bodies.MaxBy(p => p.Height)!;
        var anchored = bodies
            .Where(p => Math.Min(p.Bottom, tallest.Bottom) - Math.Max(p.Top, tallest.Top) + 1 >= Math.Min(p.Height, tallest.Height) * 0.3)
            .OrderBy(p => p.Left).ToList();

        // Two bodies sharing a column - a '+' whose arm the matting tore apart - are one glyph.
        var cols = new List<Box>();
        foreach (var box in anchored)
        {
            var last = cols.Count > 0 ? cols[^1] : null;
            // Only the previous merged column is checked, so the merge chains left to right; 30%
            // of the narrower body's width must overlap.
            if (last != null && Math.Min(last.Right, box.Right) - box.Left + 1 >= Math.Min(last.Width, box.Width) * 0.3)
                cols[^1] = new Box(Math.Min(last.Left, box.Left), Math.Min(last.Top, box.Top),
                    Math.Max(last.Right, box.Right), Math.Max(last.Bottom, box.Bottom));
            else cols.Add(box);
        }

        return cols.Select(box => Glyph(pixels, width, box)).ToList();
    }

    /// <summary>
    /// Loads templates from a stream: an int32 glyph count, then per glyph a uint16 char and 240
    /// bytes, its 12x20 glyph grid, 0-255.
    /// </summary>
    public static VendorDigits Load(Stream stream)
    {
        using var reader = new BinaryReader(stream);
        var templates = new VendorGlyph[reader.ReadInt32()];
        for (int i = 0; i < templates.Length; i++)
        {
            var ch = (char)reader.ReadUInt16();
            var pixels = reader.ReadBytes(GlyphWidth * GlyphHeight);
            // Bytes map to 0-1 to match the work grid's scale; Save rounds them back.
            templates[i] = new VendorGlyph(ch, pixels.Select(b => b / 255f).ToArray());
        }
        return new VendorDigits(templates);
    }

    public static void Save(IReadOnlyList<VendorGlyph> templates, Stream stream)
    {
        // The stream is left open for the caller; Load, by contrast, disposes its stream with the
        // reader.
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        writer.Write(templates.Count);
        foreach (var t in templates)
        {
            writer.Write((ushort)t.Char);
            writer.Write(t.Pixels.Select(p => (byte)Math.Round(Math.Clamp(p, 0f, 1f) * 255)).ToArray());
        }
    }

    (char Char, double Score, bool Confident) Classify(VendorGlyphPiece piece)
    {
        var best = new Dictionary<char, double>();
        foreach (var template in _templates)
        {
            var score = Correlation(piece.Pixels, template.Pixels);
            // Several templates may share one char; each char keeps only its best score, so the
            // lead is measured against the next different char.
            if (!best.TryGetValue(template.Char, out var known) || score > known) best[template.Char] = score;
        }
        // With no templates, every piece is unconfident, so every read is null.
        if (best.Count == 0) return ('?', -1, false);

        var ranked = best.OrderByDescending(kv => kv.Value).Take(2).ToArray();
        // With a single char among the templates, the lead counts as passing.
        double lead = ranked.Length > 1 ? ranked[0].Value - ranked[1].Value : 1;
        return (ranked[0].Key, ranked[0].Value, ranked[0].Value >= MinScore && lead >= MinLead);
    }

    static VendorGlyphPiece Glyph(float[] pixels, int w, Box box)
    {
        // Widened to the cell's 12:20 so a narrow glyph isn't stretched across the whole cell,
        // then centred over the piece.
        int cell = Math.Max(box.Width, (int)(box.Height * (GlyphWidth / (double)GlyphHeight)));
        int centre = (cell - box.Width) / 2;

        var glyph = new float[GlyphWidth * GlyphHeight];
        for (int gy = 0; gy < GlyphHeight; gy++)
            for (int gx = 0; gx < GlyphWidth; gx++)
            {
                int srcX = box.Left - centre + (int)((gx + 0.5) * cell / GlyphWidth);
                // Sampling at cell centres keeps every source row inside the box.
                int srcY = box.Top + (int)((gy + 0.5) * box.Height / GlyphHeight);
                // Columns of the widened cell that fall off the work grid stay 0, the dark
                // backdrop.
                if (srcX >= 0 && srcX < w) glyph[gy * GlyphWidth + gx] = pixels[srcY * w + srcX];
            }

        return new VendorGlyphPiece(glyph, box.Height, box.Left, box.Right);
    }

    sealed record Box(int Left, int Top, int Right, int Bottom)
    {
        public int Width => Right - Left + 1;
        public int Height => Bottom - Top + 1;
    }

    /// <summary>One work grid, rows of Width pixels, kept together as a result.</summary>
    sealed record WorkImage(float[] Pixels, int Width, int Height);

    /// <summary>The box scaled into <paramref name="width"/>x<paramref name="height"/> - a bilinear resample of its brightest channel.</summary>
    static float[] Brightest(BgraImage frame, PixelRect rect, int width, int height)
    {
        var native = new float[rect.Width * rect.Height];
        for (int y = 0; y < rect.Height; y++)
            for (int x = 0; x < rect.Width; x++)
            {
                var o = (rect.Y + y) * frame.Stride + (rect.X + x) * 4;
                native[y * rect.Width + x] = Math.Max(frame.Pixels[o], Math.Max(frame.Pixels[o + 1], frame.Pixels[o + 2])) / 255f;
            }

        // Pixel centres aligned, so the grid's own border pixels land inside the border
        // rather than smeared into it, and a 1:1 box reads back pixel for pixel.
        var pixels = new float[width * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // The upper clamp keeps x0 under the last column so x1 stays in range; 1.001
                // rather than 1 keeps the floor from landing on the edge itself.
                double fx = Math.Clamp((x + 0.5) * rect.Width / width - 0.5, 0, rect.Width - 1.001);
                double fy = Math.Clamp((y + 0.5) * rect.Height / height - 0.5, 0, rect.Height - 1.001);
                int x0 = (int)fx, y0 = (int)fy;
                var wx = (float)(fx - x0);
                var wy = (float)(fy - y0);
                int x1 = Math.Min(x0 + 1, rect.Width - 1);
                int y1 = Math.Min(y0 + 1, rect.Height - 1);
                pixels[y * width + x] = native[y0 * rect.Width + x0] * (1 - wx) * (1 - wy) + native[y0 * rect.Width + x1] * wx * (1 - wy)
                                      + native[y1 * rect.Width + x0] * (1 - wx) * wy + native[y1 * rect.Width + x1] * wx * wy;
            }
        return pixels;
    }

    static float Otsu(float[] pixels)
    {
        var histogram = new int[256];
        // Values are binned to 0-255 so the threshold comes back on the same 0-1 scale the pixels
        // use.
        foreach (var p in pixels) histogram[Math.Clamp((int)(p * 255), 0, 255)]++;

        double total = 0;
        for (int i = 0; i < 256; i++) total += i * histogram[i];
        double weightBackTot = 0, best = 0;
        int bestT = 0, weightBack = 0;
        for (int t = 0; t < 256; t++)
        {
            weightBack += histogram[t];
            // Leading empty bins are skipped, and the loop stops once no foreground is left, so a
            // flat image returns 0.
            if (weightBack == 0) continue;
            int weightFore = pixels.Length - weightBack;
            if (weightFore == 0) break;

            weightBackTot += t * histogram[t];
            double meanBack = weightBackTot / weightBack, meanFore = (total - weightBackTot) / weightFore;
            // The between-class variance up to constant factors; only its maximum matters.
            var between = (double)weightBack * weightFore * (meanBack - meanFore) * (meanBack - meanFore);
            if (between > best) { best = between; bestT = t; }
        }
        return bestT / 255f;
    }

    /// <summary>Pearson correlation of two pixel arrays; 1.0 for an exact match.</summary>
    static double Correlation(float[] a, float[] b)
    {
        double meanA = 0, meanB = 0;
        for (int i = 0; i < a.Length; i++) { meanA += a[i]; meanB += b[i]; }
        meanA /= a.Length; meanB /= b.Length;

        double num = 0, denA = 0, denB = 0;
        for (int i = 0; i < a.Length; i++)
        {
            var da = a[i] - meanA; var db = b[i] - meanB;
            num += da * db; denA += da * da; denB += db * db;
        }
        // A flat array has no variance, so it scores -1 and can never pass MinScore.
        return denA <= 1e-9 || denB <= 1e-9 ? -1 : num / Math.Sqrt(denA * denB);
    }
}
