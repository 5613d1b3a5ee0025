/*
 * Status tones with fixed numbers, ordered from Idle at 0 to Error at 4.
 */
namespace DormeVel.ViewModels;

public enum StatusTone
{
    Idle = 0,
    Ok = 1,
    Live = 2,
    Warning = 3,
    Error = 4,
}
