using DormeVel.Core.Loadouts;

namespace DormeVel.Core.Sessions;

/// <summary>One drop in a session, unique by Name and Rarity.</summary>
public sealed record SessionDrop(string Name, ItemRarity Rarity);
