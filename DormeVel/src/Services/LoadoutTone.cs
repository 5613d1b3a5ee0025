namespace DormeVel.Services;

/// <summary>
/// The rarity colours a loadout item is shown in, as on the website. Bound by name: the views pick
/// the brush from the member's name.
/// </summary>
public enum LoadoutTone
{
    None,
    Named,
    Exotic,
    GearSet,
    HighEnd,
}
