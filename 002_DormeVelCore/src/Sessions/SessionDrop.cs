using DormeVel.Core.Loadouts;

namespace DormeVel.Core.Sessions;

/// <summary>一次 runtime session 的一條掉落（Name+Rarity 唯一）。</summary>
public sealed record SessionDrop(string Name, ItemRarity Rarity);
