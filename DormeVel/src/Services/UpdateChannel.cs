/*
 * UpdateService maps Stable to the "win" feed channel and Experimental to "experimental".
 */
namespace DormeVel.Services;

public enum UpdateChannel
{
    Stable = 0,
    Experimental = 1,
}
