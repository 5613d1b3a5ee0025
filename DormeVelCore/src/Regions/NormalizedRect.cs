using DormeVel.Core.Imaging;

namespace DormeVel.Core.Regions;

/// <summary>Region coordinates are fractions of the frame, so a profile applies at any resolution.</summary>
public sealed record NormalizedRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Clamping each edge separately means a box partly off-frame shrinks to the visible part, and
    /// one wholly off-frame gives zero width or height.
    /// </summary>
    public PixelRect ToPixels(int frameWidth, int frameHeight)
    {
        var left = (int)Math.Round(Math.Clamp(X, 0, 1) * frameWidth);
        var top = (int)Math.Round(Math.Clamp(Y, 0, 1) * frameHeight);
        var right = (int)Math.Round(Math.Clamp(X + Width, 0, 1) * frameWidth);
        var bottom = (int)Math.Round(Math.Clamp(Y + Height, 0, 1) * frameHeight);
        // Rounding each edge rather than the size keeps neighbouring boxes from overlapping or
        // leaving a gap.
        return new PixelRect(left, top, right - left, bottom - top);
    }
}
