/*
 * Number display styles; Full is 0, so it is the enum's default value.
 */
namespace DormeVel.Views;

public enum NumberFormat
{
    Full = 0,
    Compact = 1,
}
