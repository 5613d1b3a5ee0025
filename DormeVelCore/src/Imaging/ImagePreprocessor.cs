using DormeVel.Core.Regions;

namespace DormeVel.Core.Imaging;

/// <summary>
/// Crops, resizes and cleans a frame according to an area's settings,
/// yielding the picture its recogniser reads.
/// </summary>
public static class ImagePreprocessor
{
    public static BgraImage Apply(BgraImage frame, OcrRegion region)
    {
        return Apply(frame, region, region.Preprocess.Scale);
    }

    public static BgraImage ApplyAtHeight(BgraImage frame, OcrRegion region, int height)
    {
        var bounds = region.Bounds.ToPixels(frame.Width, frame.Height);
        // The scale that brings the area's pixel height to the height asked for; an area of no
        // height keeps its size and Crop then rejects it.
        return Apply(frame, region, bounds.Height > 0 ? (double)height / bounds.Height : 1);
    }

    private static BgraImage Apply(BgraImage frame, OcrRegion region, double scale)
    {
        var image = ImageOps.Crop(frame, region.Bounds.ToPixels(frame.Width, frame.Height));
        var options = region.Preprocess;

        // A scale of 0 or less, or exactly 1, leaves the crop as it is.
        var current = scale > 0 && scale != 1 ? ImageOps.Resize(image, scale) : image;
        if (options.Grayscale)
        {
            ImageOps.ToGrayscale(current);
        }

        if (options.Threshold is { } t)
        {
            ImageOps.Threshold(current, (byte)Math.Clamp(t, 0, 255));
        }

        if (options.Invert)
        {
            ImageOps.Invert(current);
        }

        // The reader needs a margin around text which touches the edge of its picture.
        return ImageOps.Pad(current, Math.Max(8, current.Height / 4));
    }
}
