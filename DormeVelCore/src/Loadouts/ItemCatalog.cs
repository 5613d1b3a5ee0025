using System.IO.Compression;
using System.Text.Json;

namespace DormeVel.Core.Loadouts;

/// <summary>A per-slot match: the matched name, its score, and the reference items behind it.</summary>
public sealed record SlotMatch(String Name, Double Score, IReadOnlyList<ReferenceItem> Items);

/// <summary>
/// Item names and their level-0 rarity, from the pack manifest, keyed case-insensitively by
/// the name with curly apostrophes straightened and whitespace collapsed.
/// </summary>
public sealed class ItemCatalog
{
    private readonly Dictionary<String, ItemRarity> _byName = new(StringComparer.OrdinalIgnoreCase);

    public static ItemCatalog Empty { get; } = new(Array.Empty<(string Name, ItemRarity)>());

    public ItemCatalog(IEnumerable<(String Name, ItemRarity Rarity)> items)
    {
        foreach ((String name, ItemRarity rarity) in items)
        {
            // The key keeps interior single spaces only, so "Item  Name" and "Item Name" collide.
            String key = Key(name);

            // Unknown is skipped; the higher rarity wins when a name repeats.
            if (rarity == ItemRarity.Unknown) continue;
            // Relies on the enum ordering, in which a larger value counts as the higher rarity.
            if (!_byName.TryGetValue(key, out ItemRarity known) || rarity > known)
                _byName[key] = rarity;
        }
    }

    /// <summary>Distinct item names with a real (non-unknown) rarity.</summary>
    public Int32 Count => _byName.Count;

    /// <summary>Level-0 rarity of an item name, or <see cref="ItemRarity.Unknown"/>.</summary>
    public ItemRarity Rarity(String? name) =>
        name is not null && _byName.TryGetValue(Key(name), out ItemRarity rarity) ? rarity : ItemRarity.Unknown;

    public static ItemCatalog Load(Stream referencePack)
    {
        using ZipArchive archive = new(referencePack, ZipArchiveMode.Read, leaveOpen: false);
        // A pack without a manifest is an error rather than an empty catalog.
        ZipArchiveEntry entry = archive.GetEntry("manifest.json")
            ?? throw new InvalidDataException("The reference pack has no manifest.json.");

        using Stream stream = entry.Open();
        // A JSON null document gives an empty catalog instead of a null list.
        List<ReferencePack.ManifestEntry> manifest = JsonSerializer.Deserialize<List<ReferencePack.ManifestEntry>>(stream, ReferencePack.Json)
            ?? [];

        // Each manifest entry can list several names, all sharing that entry's rarity.
        return new ItemCatalog(manifest.SelectMany(e => e.Names.Select(n => (n, Parse(e.Rarity)))));
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other spelling becomes Unknown and is dropped by
    /// the constructor.
    /// </summary>
    private static ItemRarity Parse(String rarity) => rarity switch
    {
        "named" => ItemRarity.Named,
        "exotic" => ItemRarity.Exotic,
        _ => ItemRarity.Unknown,
    };

    /// <summary>
    /// Splitting only on the space character leaves tabs and other whitespace inside the key.
    /// </summary>
    private static String Key(String name) =>
        String.Join(' ', name.Replace('’', '\'').Replace('‘', '\'')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
