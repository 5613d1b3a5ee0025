namespace DormeVel.Core.Imaging;

/// <summary>
/// A picture of four bytes a pixel in blue, green, red, alpha order, rows
/// packed without padding.
/// </summary>
public sealed class BgraImage
{
    public BgraImage(int width, int height, byte[] pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentNullException.ThrowIfNull(pixels);
        // Rows have no padding, so the array holds exactly four bytes for every pixel; anything
        // else is refused.
        if (pixels.Length != width * height * 4)
        {
            throw new ArgumentException($"Expected {width * height * 4} bytes for {width}x{height}, got {pixels.Length}.", nameof(pixels));
        }

        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    /// <summary>
    /// Bytes from the start of one row to the start of the next.
    /// </summary>
    public int Stride => Width * 4;

    public static BgraImage Create(int width, int height) => new(width, height, new byte[width * height * 4]);
}
