using DormeVel.Core.Imaging;

namespace DormeVel.Core.Loadouts;

/// <summary>What one slot resolved to.</summary>
/// <param name="Slot">The slot's loadout name, e.g. <c>Body</c>.</param>
/// <param name="Rarity">The rarity read off the border.</param>
/// <param name="Selected">Whether the border was the teal that marks the slot being edited.</param>
/// <param name="Matches">The catalogue lookup, best first; empty when the tile was uncertain.</param>
/// <param name="IsSure">Whether <c>Matches</c> was decided automatically rather than judged.</param>
/// <param name="Picture">The tile art, the part always taken on trust.</param>
/// <param name="Note">What to say when something went wrong, for the log.</param>
public sealed record SlotReading(
    LoadoutSlot Slot,
    TileRarity Rarity,
    bool Selected,
    IReadOnlyList<SlotMatch> Matches,
    bool IsSure,
    BgraImage Picture,
    string? Note = null)
{
    /// <summary>The lookup's first answer, if there was one.</summary>
    public SlotMatch? Best => Matches.Count > 0 ? Matches[0] : null;
}

/// <summary>What both windows showed when a loadout was read.</summary>
/// <param name="ReadAt">When the read happened.</param>
/// <param name="Slots">One reading per slot that could be read, in loadout order.</param>
public sealed record LoadoutReading(DateTimeOffset ReadAt, IReadOnlyList<SlotReading> Slots);
