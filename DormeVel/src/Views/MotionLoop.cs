/*
 * Looping motion kinds; None is 0, so it is the enum's default value.
 */
namespace DormeVel.Views;

public enum MotionLoop
{
    None = 0,
    Ping = 1,
    Ripple = 2,
    Breathe = 3,
}
