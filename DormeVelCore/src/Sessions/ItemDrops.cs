using DormeVel.Core.Loadouts;

namespace DormeVel.Core.Sessions;

public sealed record ItemDrops(
    string Name,
    ItemRarity Rarity,
    IReadOnlyList<ItemDrop> Drops
)
{
    public int Count => Drops.Count;
    /// <summary>
    /// Throws on an empty Drops list; assumes the newest drop is last.
    /// </summary>
    public DateTimeOffset Last => Drops[^1].At;
}

/// <summary>When an item dropped, and in which run.</summary>
public sealed record ItemDrop(DateTimeOffset At, Guid SessionId);
