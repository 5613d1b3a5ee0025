/*
 * Overlay layout styles and six screen anchor positions, each with fixed numbers.
 */
namespace DormeVel.Services;

public enum OverlayLayout
{
    Full = 0,
    Compact = 1,
}

public enum OverlayPosition
{
    TopLeft = 0,
    TopRight = 1,
    Left = 2,
    Right = 3,
    BottomLeft = 4,
    BottomRight = 5,
}
