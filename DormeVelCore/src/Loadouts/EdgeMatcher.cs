using DormeVel.Core.Imaging;

namespace DormeVel.Core.Loadouts;

// Per-frame icon matching: regions of a frame are sampled to grayscale, reduced to Sobel
// edge maps, and correlated against zero-mean reference templates.
internal static class EdgeMatcher
{
    // Downsample the region under a tile to the output size, averaging a 2x2 grid of taps
    // per cell rather than point sampling, which aliases at high reduction ratios.
    //
    // Values are luminance in 0..1.
    public static GrayImage Sample(BgraImage frame, double x, double y, double width, double height,
        int outWidth, int outHeight)
    {
        // One output cell per entry, row-major; outWidth and outHeight must be positive or the
        // cell size divides by zero.
        float[] pixels = new float[outWidth * outHeight];

        double cellWidth = width / outWidth, cellHeight = height / outHeight;

        for (int row = 0; row < outHeight; row++)
        for (int col = 0; col < outWidth; col++)
        {
            double sum = 0;
            for (int j = 0; j < 4; j++)
            {
                // Sub-pixel taps at the quadrant midpoints of the cell.
                double sampleX = x + (col + 0.25 + 0.5 * (j & 1)) * cellWidth;
                double sampleY = y + (row + 0.25 + 0.5 * (j >> 1)) * cellHeight;

                // Taps that fall outside the frame reuse the nearest edge pixel, so a region
                // hanging off the border still yields a full image.
                int px = Math.Clamp((int)sampleX, 0, frame.Width - 1);
                // Stride is bytes per row and each pixel is 4 bytes, so idx points at the pixel's
                // first (blue) byte.
                int idx = Math.Clamp((int)sampleY, 0, frame.Height - 1) * frame.Stride + px * 4;

                // B, G, R -- the BGRA order the capturer delivers.
                sum += (frame.Pixels[idx] * 0.114
                     + frame.Pixels[idx + 1] * 0.587
                     + frame.Pixels[idx + 2] * 0.299) / 255;
            }
            // Each tap is already 0..1, so the mean of four stays in 0..1.
            pixels[row * outWidth + col] = (float)(sum / 4);
        }

        return new GrayImage(outWidth, outHeight, pixels);
    }

    // Rotates and scales a template about its center into a width x height output, with
    // bilinear interpolation.
    public static GrayImage Warp(GrayImage source, int width, int height, double scale, double angleDegrees)
    {
        float[] pixels = new float[width * height];
        double radians = angleDegrees * Math.PI / 180;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);

        for (int row = 0; row < height; row++)
        for (int col = 0; col < width; col++)
        {
            // Offsets from the output center, in output pixels; an odd size puts the center
            // between two pixels.
            double dx = col - width / 2.0, dy = row - height / 2.0;

            // Inverse rotation, then inverse scale, then recenter on the source.
            double sx = Math.Clamp((dx * cos + dy * sin) / scale + source.Width / 2.0, 0, Math.Max(0, source.Width - 1.001));
            // Clamping just under the last index keeps x0 + 1 inside the row in most cases; the
            // branch below covers the rest.
            double sy = Math.Clamp((-dx * sin + dy * cos) / scale + source.Height / 2.0, 0, Math.Max(0, source.Height - 1.001));

            int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
            // With a one-pixel-wide or one-pixel-tall source there is no neighbour to blend, so
            // the nearest pixel is copied instead.
            if (x0 + 1 >= source.Width || y0 + 1 >= source.Height)
            {
                pixels[row * width + col] = source.Pixels[
                    Math.Min(y0, source.Height - 1) * source.Width + Math.Min(x0, source.Width - 1)];
                continue;
            }

            // Fractional parts weight the four neighbours; for example sx = 2.25 gives 75% of
            // column 2 and 25% of column 3.
            double fx = sx - x0, fy = sy - y0;
            int r0 = y0 * source.Width, r1 = r0 + source.Width;
            float[] p = source.Pixels;

            pixels[row * width + col] = (float)(
                p[r0 + x0] * (1 - fx) * (1 - fy) + p[r0 + x0 + 1] * fx * (1 - fy) +
                p[r1 + x0] * (1 - fx) * fy       + p[r1 + x0 + 1] * fx * fy);
        }

        return new GrayImage(width, height, pixels);
    }

    // Gradient magnitude with a Sobel kernel, valid region only -- the matcher compares tile
    // outlines, which survive a swap of fill color.
    public static GrayImage Edges(GrayImage image)
    {
        int width = image.Width, height = image.Height;
        float[] source = image.Pixels;
        float[] edges = new float[width * height];

        // The one-pixel border stays zero, since the 3x3 kernel has no full neighbourhood there.
        for (int y = 1; y < height - 1; y++)
        for (int x = 1; x < width - 1; x++)
        {
            float gx = -source[(y - 1) * width + x - 1] + source[(y - 1) * width + x + 1]
                     - 2 * source[y * width + x - 1] + 2 * source[y * width + x + 1]
                     - source[(y + 1) * width + x - 1] + source[(y + 1) * width + x + 1];
            float gy = -source[(y - 1) * width + x - 1] - 2 * source[(y - 1) * width + x]
                     - source[(y - 1) * width + x + 1] + source[(y + 1) * width + x - 1]
                     + 2 * source[(y + 1) * width + x] + source[(y + 1) * width + x + 1];
            // Flat regions give 0; a step from 0 to 1 across a vertical edge gives gx = 4 at the
            // edge pixel.
            edges[y * width + x] = MathF.Sqrt(gx * gx + gy * gy);
        }

        return new GrayImage(width, height, edges);
    }

    // Best normalized correlation coefficient of the template over every placement in the
    // image. Windows without enough energy are skipped; -1 when nothing qualifies.
    public static double BestMatch(GrayImage image, Template template)
    {
        // A template with zero norm is flat, so no correlation can be defined for it.
        if (template.Width > image.Width || template.Height > image.Height || template.Norm <= 0)
            return -1;

        float[] img = image.Pixels;
        float[] t = template.Centered;
        int windowSize = template.Width * template.Height;
        double best = -1;

        // Every top-left corner where the whole template fits, so the cost grows with image area
        // times template area.
        for (int top = 0; top + template.Height <= image.Height; top++)
        for (int left = 0; left + template.Width <= image.Width; left++)
        {
            // Sum, sum of squares, and cross product in one pass over the window.
            double sum = 0, sumSq = 0, cross = 0;
            for (int r = 0; r < template.Height; r++)
            {
                int row = (top + r) * image.Width + left;
                int t0 = r * template.Width;

                for (int c = 0; c < template.Width; c++)
                {
                    double v = img[row + c];
                    sum += v;
                    sumSq += v * v;
                    cross += v * t[t0 + c];
                }
            }

            // Sum of squared deviations from the window mean; for a window of 4 values 1,1,3,3 it
            // is 20 - 64/4 = 4.
            double windowNorm = sumSq - sum * sum / windowSize;
            // A flat window would divide by zero, so it is skipped rather than scored.
            if (windowNorm <= 1e-9)
                continue;

            // The template is zero-meaned, so the window's mean drops out and the
            // numerator is just the cross product.
            double correlation = cross / Math.Sqrt(windowNorm * template.Norm);
            // Results lie in -1..1, so -1 as the start value is only returned when every window
            // was skipped.
            if (correlation > best)
                best = correlation;
        }

        return best;
    }

    public sealed class Template
    {
        public Template(GrayImage edges)
        {
            Width = edges.Width;
            Height = edges.Height;

            // Removing the mean makes the score ignore a uniform brightness offset between window
            // and template.
            float mean = edges.Pixels.Average();
            Centered = edges.Pixels.Select(v => v - mean).ToArray();
            Norm = Centered.Sum(v => (double)v * v);
        }

        public int Width { get; }
        public int Height { get; }

        // Zero-mean, ready for the inner loop.
        public float[] Centered { get; }
        public double Norm { get; }
    }
}
