namespace DormeVel.Core.Loadouts;

/// <summary>An item's rarity in the catalogue; a larger value is the higher rarity.</summary>
public enum ItemRarity
{
    Unknown,
    Named,
    Exotic,
}

/// <summary>A tile's rarity, read from the hue of its outline; it narrows the candidates.</summary>
public enum TileRarity
{
    Unknown,
    HighEnd,
    GearSet,
    Exotic,
    Other,
}

/// <summary>What a reference picture shows.</summary>
public enum ReferenceKind
{
    Weapon,
    SignatureWeapon,
    Gear,
    Skill,
}

/// <summary>
/// The inventory's slots. Gear names lower-case to the pack's slot strings; the two skills keep
/// their order by value.
/// </summary>
public enum LoadoutSlot
{
    Signature,
    Primary,
    Secondary,
    Sidearm,
    Mask,
    Backpack,
    Chest,
    Gloves,
    Holster,
    Kneepads,
    Skill1,
    Skill2,
}
