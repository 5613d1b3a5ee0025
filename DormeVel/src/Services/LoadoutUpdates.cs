/*
 * Two loadout update modes, Automatic and Shortcut, with fixed values 0 and 1.
 */
namespace DormeVel.Services;

public enum LoadoutUpdates
{
    Automatic = 0,
    Shortcut = 1,
}
