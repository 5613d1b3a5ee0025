namespace DormeVel.Core.Modules;

/// <summary>
/// Something the player can switch on or off from Module Management.
/// </summary>
/// <param name="Id">Stable machine name, used as the persistence key.</param>
/// <param name="Name">Name shown in the module store.</param>
/// <param name="Description">One line, in the player's terms, on what it shows.</param>
/// <param name="Glyph">Icon glyph shown with the module.</param>
/// <param name="OnByDefault">Whether a player who has never chosen still gets it.</param>
/// <param name="RolloutFlag">The feature flag that has to be on for the module to be released. Null when there is none.</param>
/// <param name="Requires">Another module that has to be on for this one to run.</param>
public sealed record AppModule(string Id, string Name, string Description, string Glyph)
{
    /// <summary>
    /// Unlike a released default, this only applies when the player's choices have no entry for the
    /// module; an explicit false always wins.
    /// </summary>
    public bool OnByDefault { get; init; } = true;

    public string? RolloutFlag { get; init; }

    /// <summary>
    /// An id missing from the module list leaves this module off rather than running it unchecked.
    /// </summary>
    public string? Requires { get; init; }
}
