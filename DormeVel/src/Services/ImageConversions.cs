using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DormeVel.Core.Imaging;

namespace DormeVel.Services;

/// <summary>Between Core's <see cref="BgraImage"/> and WPF's bitmaps.</summary>
public static class ImageConversions
{
    /// <summary>
    /// A frozen bitmap of the picture, so it can be made on the capture thread and shown on the UI
    /// thread. The pixels are copied.
    /// </summary>
    public static BitmapSource ToBitmapSource(this BgraImage image)
    {
        var bitmap = BitmapSource.Create(image.Width, image.Height, 96, 96, PixelFormats.Bgra32, null, image.Pixels, image.Stride);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The bitmap's pixels as BGRA, converted first when it is in another format.</summary>
    public static BgraImage ToBgraImage(this BitmapSource source)
    {
        var bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var image = BgraImage.Create(bgra.PixelWidth, bgra.PixelHeight);
        bgra.CopyPixels(image.Pixels, image.Stride, 0);
        return image;
    }

    /// <summary>Writes the picture as a PNG file, replacing any file already there.</summary>
    public static void SavePng(BgraImage image, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image.ToBitmapSource()));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
