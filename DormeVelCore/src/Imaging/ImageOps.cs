using System.Runtime.InteropServices;

namespace DormeVel.Core.Imaging;

/// <summary>
/// The arithmetic upon the pixels. Rendering draws; this computes. Should a
/// pixel be a specific luminance, it is a specific byte.
/// </summary>
public static class ImageOps
{
    public static BgraImage Crop(BgraImage source, PixelRect rect)
    {
        // Clamping first moves the area onto the picture, so a rectangle that overhangs an edge is
        // cut down rather than read out of bounds.
        var left = Math.Clamp(rect.X, 0, source.Width);
        var top = Math.Clamp(rect.Y, 0, source.Height);
        var width = Math.Clamp(rect.Width, 0, source.Width - left);
        var height = Math.Clamp(rect.Height, 0, source.Height - top);
        if (width == 0 || height == 0)
        {
            throw new ArgumentException("This area is outside the game's picture. Move it back onto the game.", nameof(rect));
        }

        var target = BgraImage.Create(width, height);
        var rowBytes = width * 4;
        for (var y = 0; y < height; y++)
        {
            Buffer.BlockCopy(source.Pixels, (top + y) * source.Stride + left * 4, target.Pixels, y * rowBytes, rowBytes);
        }

        return target;
    }

    /// <summary>
    /// Resamples the picture bilinearly by the given factor for reading.
    /// </summary>
    public static BgraImage Resize(BgraImage source, double scale)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(scale);
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        // A scale that rounds back to the same size copies the pixels, so the caller may change
        // the result without touching the source.
        if (width == source.Width && height == source.Height)
        {
            return new BgraImage(width, height, (byte[])source.Pixels.Clone());
        }

        // Source coordinates advance by a constant step per target pixel; no
        // float is cast or rounded per pixel. An axis whose step is 1 has
        // weight 0 on every target pixel, so the rows are kept whole and the
        // columns are bit-exact point sampling.
        var sourcePixels = source.Pixels;
        var target = BgraImage.Create(width, height);
        var pixels = target.Pixels;
        var stepX = (double)source.Width / width;
        var stepY = (double)source.Height / height;

        // Positions and weights are functions of the column alone, so they
        // are computed once rather than per row. Weights are 8.8 fixed point:
        // round(frac × 256).
        var x0 = new int[width];
        var x1 = new int[width];
        var wx = new int[width];
        for (var x = 0; x < width; x++)
        {
            // Pixel centres are matched rather than corners, so halving eight columns samples
            // source 1.5, 3.5 and so on; the clamp at 0 keeps the first columns from reaching left
            // of the picture when enlarging.
            var sx = Math.Max(0, (x + 0.5) * stepX - 0.5);
            var fx = Math.Min((int)sx, source.Width - 1);
            x0[x] = fx * 4;
            // At the last column the neighbour is the column itself, so the weight blends a pixel
            // with itself and never reads past the row.
            x1[x] = Math.Min(fx + 1, source.Width - 1) * 4;
            // Weights run from 0 to 256; 256 only arises from rounding a fraction just under 1,
            // and the formula then takes the neighbour whole.
            wx[x] = (int)Math.Round((sx - fx) * 256);
        }

        for (var y = 0; y < height; y++)
        {
            var sy = Math.Max(0, (y + 0.5) * stepY - 0.5);
            var fy = Math.Min((int)sy, source.Height - 1);
            var row0 = fy * source.Stride;
            var row1 = Math.Min(fy + 1, source.Height - 1) * source.Stride;
            var wy = (int)Math.Round((sy - fy) * 256);
            var destination = y * target.Stride;
            for (var x = 0; x < width; x++)
            {
                var weight = wx[x];
                var sx = x0[x];
                var nx = x1[x];

                var r0 = row0 + sx;
                var r1 = row0 + nx;
                var r2 = row1 + sx;
                var r3 = row1 + nx;

                for (var channel = 0; channel < 4; channel++)
                {
                    // Each row is first blended across the columns into 16.8 fixed point: byte ×
                    // 256 plus difference × weight, so 10 and 20 at weight 128 give 2560 + 1280 =
                    // 3840.
                    var top = (sourcePixels[r0 + channel] << 8) + (sourcePixels[r1 + channel] - sourcePixels[r0 + channel]) * weight;
                    var bottom = (sourcePixels[r2 + channel] << 8) + (sourcePixels[r3 + channel] - sourcePixels[r2 + channel]) * weight;
                    // The second blend down the rows lifts the result to 16.16; adding 32768 (half
                    // of 65536) before the shift rounds to nearest rather than down, so 3840 × 256
                    // with no vertical change gives 15.
                    pixels[destination + channel] = (byte)(((top << 8) + (bottom - top) * wy + 32768) >> 16);
                }

                destination += 4;
            }
        }

        return target;
    }

    public static void ToGrayscale(BgraImage image)
    {
        var pixels = image.Pixels;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var luma = Luma(pixels, i);
            pixels[i] = pixels[i + 1] = pixels[i + 2] = luma;
        }
    }

    public static void Threshold(BgraImage image, byte threshold)
    {
        var pixels = image.Pixels;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var bright = Luma(pixels, i) >= threshold ? (byte)255 : (byte)0;
            pixels[i] = pixels[i + 1] = pixels[i + 2] = bright;
        }
    }

    public static void Invert(BgraImage image)
    {
        var pixels = image.Pixels;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = (byte)(255 - pixels[i]);
            pixels[i + 1] = (byte)(255 - pixels[i + 1]);
            pixels[i + 2] = (byte)(255 - pixels[i + 2]);
        }
    }

    /// <summary>
    /// Margins of the background, which the reader needs for text touching an
    /// edge.
    /// </summary>
    public static BgraImage Pad(BgraImage source, int margin)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(margin);
        var (bb, bg, br) = EdgeColor(source);
        var padded = BgraImage.Create(source.Width + 2 * margin, source.Height + 2 * margin);
        var pixels = padded.Pixels;
        // Every pixel is filled as one little-endian uint, so the low byte lands in blue; the
        // tuple from EdgeColor is named B, G, R and is unpacked here in that order, giving B in
        // the lowest byte, then G, then R, with alpha 255 on top.
        MemoryMarshal.Cast<byte, uint>(pixels.AsSpan()).Fill(bb | ((uint)bg << 8) | ((uint)br << 16) | 0xFF000000);

        var rowBytes = source.Stride;
        for (var y = 0; y < source.Height; y++)
        {
            Buffer.BlockCopy(source.Pixels, y * rowBytes, pixels, (y + margin) * padded.Stride + margin * 4, rowBytes);
        }

        return padded;
    }

    // The median colour of the border, channel by channel, which is the
    // background the game drew the text on. A mean would be something
    // nobody drew.
    internal static (byte B, byte G, byte R) EdgeColor(BgraImage image)
    {
        // A single row or column has no inner part, so every pixel is border and the formula for a
        // ring would count corners twice or go negative: a 5×1 picture has 5, a 5×3 has 12.
        var perimeter = image.Height == 1 ? image.Width
            : image.Width == 1 ? image.Height
            : 2 * (image.Width + image.Height) - 4;
        var blue = new byte[perimeter];
        var green = new byte[perimeter];
        var red = new byte[perimeter];
        var written = 0;
        for (var y = 0; y < image.Height; y++)
        {
            for (var x = 0; x < image.Width; x++)
            {
                if (y != 0 && y != image.Height - 1 && x != 0 && x != image.Width - 1)
                {
                    continue;
                }

                var i = y * image.Stride + x * 4;
                blue[written] = image.Pixels[i];
                green[written] = image.Pixels[i + 1];
                red[written] = image.Pixels[i + 2];
                written++;
            }
        }

        Array.Sort(blue, 0, written);
        Array.Sort(green, 0, written);
        Array.Sort(red, 0, written);

        // The median index after sorting the border samples; with an even count it takes the upper
        // of the two middle values.
        return (blue[written / 2], green[written / 2], red[written / 2]);
    }

    /// <summary>
    /// Draws the glyphs black on white, leaving out the dashes and dots
    /// between the digits.
    /// </summary>
    public static BgraImage WithoutSeparators(BgraImage source)
    {
        var width = source.Width;
        var height = source.Height;

        // Ink is whatever falls on the other side of the threshold from the
        // colour of the border.
        var ink = new bool[width * height];
        var threshold = OtsuThreshold(source);
        var (eb, eg, er) = EdgeColor(source);
        // Uses the same weights as Luma so the border's brightness is judged on the scale the
        // threshold came from; true means the background is dark.
        var darkBackground = (eb * 29 + eg * 150 + er * 77) >> 8 < threshold;
        for (var i = 0; i < ink.Length; i++)
        {
            var dark = Luma(source.Pixels, i * 4) < threshold;
            // On a light background the dark pixels are ink; on a dark one the light pixels are,
            // so the glyphs are ink either way.
            ink[i] = darkBackground ? !dark : dark;
        }

        var label = new int[ink.Length];
        var boxes = new List<(int Top, int Bottom, int Left, int Right)>();
        var stack = new Stack<int>();
        for (var start = 0; start < ink.Length; start++)
        {
            if (!ink[start] || label[start] != 0)
            {
                continue;
            }

            // Labels start at 1 so that 0 can mean unvisited or not ink; label n belongs to
            // boxes[n - 1].
            var here = boxes.Count + 1;
            var top = height;
            var bottom = -1;
            var left = width;
            var right = -1;
            label[start] = here;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var index = stack.Pop();
                var x = index % width;
                var y = index / width;
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
                left = Math.Min(left, x);
                right = Math.Max(right, x);

                // Eight-neighbour connectivity, so diagonal strokes of a glyph stay one component.
                for (var dy = -1; dy <= 1; dy++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var nx = x + dx;
                        var ny = y + dy;
                        if (nx < 0 || ny < 0 || nx >= width || ny >= height)
                        {
                            continue;
                        }

                        var neighbour = ny * width + nx;
                        if (ink[neighbour] && label[neighbour] == 0)
                        {
                            label[neighbour] = here;
                            stack.Push(neighbour);
                        }
                    }
                }
            }

            boxes.Add((top, bottom, left, right));
        }

        var output = BgraImage.Create(width, height);
        var pixels = output.Pixels;
        Array.Fill(pixels, (byte)255);
        if (boxes.Count == 0)
        {
            return output;
        }

        // The glyphs are taller than anything that is not one.
        var digitHeight = boxes.Max(m => m.Bottom - m.Top + 1);
        // Components at least 60% of the tallest are taken as glyphs; with at least one box, the
        // tallest always qualifies, so the average below never runs on an empty set.
        var letters = boxes.Where(m => m.Bottom - m.Top + 1 >= digitHeight * 0.6).ToArray();
        var middle = letters.Average(m => (m.Top + m.Bottom) / 2.0);
        var keep = boxes.Select(m =>
        {
            var boxHeight = m.Bottom - m.Top + 1;
            // A short component that starts at or below the glyphs' middle line is a dot or dash
            // sitting low between digits; 45% of a 40 pixel digit is 18 pixels.
            var low = boxHeight <= digitHeight * 0.45 && m.Top >= middle;
            // A component small in both directions, at most 12% of the digit height each way, is
            // noise wherever it sits.
            var speck = boxHeight <= digitHeight * 0.12 && m.Right - m.Left + 1 <= digitHeight * 0.12;
            return !low && !speck;
        }).ToArray();

        for (var i = 0; i < label.Length; i++)
        {
            if (label[i] == 0 || !keep[label[i] - 1])
            {
                continue;
            }

            var offset = i * 4;
            pixels[offset] = pixels[offset + 1] = pixels[offset + 2] = 0;
        }

        return output;
    }

    // The threshold minimising the variance within each of the two classes
    // the histogram falls into, by Otsu. Every word in the clock is glyphs on
    // its background, so the luminances are two bunches.
    internal static byte OtsuThreshold(BgraImage image)
    {
        var histogram = new int[256];
        for (var i = 0; i < image.Pixels.Length; i += 4)
        {
            histogram[Luma(image.Pixels, i)]++;
        }

        var count = image.Width * image.Height;
        double total = 0;
        for (var i = 0; i < 256; i++)
        {
            total += i * (double)histogram[i];
        }

        double below = 0;
        var best = -1.0;
        var weightBelow = 0;
        var threshold = 128;
        for (var i = 0; i < 256; i++)
        {
            weightBelow += histogram[i];
            // Empty levels at the dark end would divide by zero, so the search starts at the first
            // level in use.
            if (weightBelow == 0)
            {
                continue;
            }

            var weightAbove = count - weightBelow;
            // Once every pixel is below, no split remains; a picture of one luminance leaves the
            // threshold at 128.
            if (weightAbove == 0)
            {
                break;
            }

            below += i * (double)histogram[i];
            var meanBelow = below / weightBelow;
            var meanAbove = (total - below) / weightAbove;
            var between = (double)weightBelow * weightAbove * (meanBelow - meanAbove) * (meanBelow - meanAbove);
            if (between > best)
            {
                best = between;
                // The threshold is one above the last level of the dark class, because callers
                // test luma >= threshold for bright; splitting after level 254 returns 255, and
                // after 255 is never reached.
                threshold = i + 1;
            }
        }

        return (byte)threshold;
    }

    /// <summary>
    /// Integer weights summing to 256 for blue, green and red, so white 255,255,255 stays 255 and
    /// the shift divides by 256.
    /// </summary>
    private static byte Luma(byte[] bgra, int i) => (byte)((bgra[i] * 29 + bgra[i + 1] * 150 + bgra[i + 2] * 77) >> 8);
}
