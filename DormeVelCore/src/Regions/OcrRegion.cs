namespace DormeVel.Core.Regions;

/// <summary>Which HUD feed a feed region shows; it picks the parser and how long a line lingers.</summary>
public enum FeedType
{
    /// <summary>The left pickup stack: "Picked up X", "+300 X", "X 3/5".</summary>
    Notifications,

    /// <summary>The centre announcements.</summary>
    Banner,

    /// <summary>The chat: "A received X".</summary>
    Chat,

    /// <summary>The card shown when an activity ends.</summary>
    Rewards,
}

/// <summary>What a region's text holds.</summary>
public enum RegionValueKind
{
    /// <summary>A number, read with taller-crop retries.</summary>
    Integer,

    /// <summary>Lines of a feed, handed to the event detector.</summary>
    Feed,
}

/// <summary>How a region's crop is cleaned before OCR, applied in this order.</summary>
/// <param name="Scale">The resize factor; 0 or less, or 1, keeps the crop as it is.</param>
/// <param name="Threshold">Clamped to 0-255; null leaves the pixels as they are.</param>
public sealed record RegionPreprocess(double Scale = 1, bool Grayscale = false, int? Threshold = null, bool Invert = false);

/// <summary>One area of the HUD that the OCR reads, in fractions of the frame.</summary>
/// <param name="Fraction">True when the text is "value / total", as the XP bar's is.</param>
public sealed record OcrRegion(string Name, RegionValueKind Kind, FeedType? Feed = null, bool Fraction = false)
{
    public NormalizedRect Bounds { get; init; } = new(0, 0, 0, 0);

    /// <summary>
    /// Other places the same text shows: a feed joins the lines of every place, a number tries
    /// them only when <see cref="Bounds"/> gives none.
    /// </summary>
    public IReadOnlyList<NormalizedRect>? AlsoAt { get; init; }

    public RegionPreprocess Preprocess { get; init; } = new();
}
