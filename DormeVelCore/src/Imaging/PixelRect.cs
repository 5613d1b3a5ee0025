/*
 * An integer pixel rectangle, empty when either side is zero or negative.
 */
namespace DormeVel.Core.Imaging;

public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
