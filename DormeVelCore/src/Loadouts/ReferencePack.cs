/*
 * Reads and writes a reference pack as a zip archive: a manifest.json of each item's metadata and
 * picture size, plus one images/{id}.gray entry per item holding its picture at one byte a pixel.
 * Load reads the manifest first, then fetches each named picture and widens its bytes to floats
 * from 0 to 1. Save does the reverse, writing the pictures as it goes and the manifest last.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;

namespace DormeVel.Core.Loadouts;

/// <summary>
/// A matching vocabulary: every item the game offers, and a picture of what it
/// looks like.
/// </summary>
public sealed class ReferencePack(IReadOnlyList<ReferenceItem> items)
{
    public IReadOnlyList<ReferenceItem> Items { get; } = items;

    /// <summary>
    /// Width and Height tell Load how many picture bytes to read; Slugs left out of the JSON stays
    /// null.
    /// </summary>
    internal sealed record ManifestEntry(
        string Id,
        ReferenceKind Kind,
        IReadOnlyList<string> Names,
        string Slot,
        string Rarity,
        string WeaponClass,
        string Family,
        int Width,
        int Height,
        IReadOnlyList<string>? Slugs = null);

    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static ReferencePack Load(Stream zip)
    {
        // Disposing this archive also closes the caller's stream, whereas Save leaves it open.
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read);

        List<ManifestEntry> entries;
        using (var manifest = (archive.GetEntry("manifest.json")
                              ?? throw new InvalidDataException("The reference pack has no manifest.json."))
            .Open())
        {
            // A manifest holding JSON null yields an empty pack.
            entries = JsonSerializer.Deserialize<List<ManifestEntry>>(manifest, Json) ?? [];
        }

        var items = new List<ReferenceItem>(entries.Count);
        foreach (var entry in entries)
        {
            var picture = archive.GetEntry($"images/{entry.Id}.gray")
                ?? throw new InvalidDataException($"The reference pack has no picture for {entry.Id}.");

            var packed = new byte[entry.Width * entry.Height];
            using (var stream = picture.Open())
            {
                // Throws if the entry has fewer than Width × Height bytes, say 12 for 4×3; extra
                // bytes go unread.
                stream.ReadExactly(packed);
            }

            var image = new float[packed.Length];
            for (var i = 0; i < packed.Length; i++)
            {
                image[i] = packed[i] / 255f;
            }

            items.Add(new ReferenceItem(entry.Id, entry.Kind, entry.Names,
                entry.Slot, entry.Rarity, entry.WeaponClass, entry.Family,
                new GrayImage(entry.Width, entry.Height, image), entry.Slugs));
        }

        return new ReferencePack(items);
    }

    public static void Save(IEnumerable<ReferenceItem> items, Stream zip)
    {
        using var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true);

        var entries = new List<ManifestEntry>();
        foreach (var item in items)
        {
            entries.Add(new ManifestEntry(item.Id, item.Kind, item.Names,
                item.Slot, item.Rarity, item.WeaponClass, item.Family,
                item.Image.Width, item.Image.Height, item.Slugs));

            // Clamping first keeps every value in a byte: 1.2 writes 255, and 0.5 gives 127.5,
            // which rounds to even as 128.
            var packed = item.Image.Pixels
                .Select(p => (byte)Math.Round(Math.Clamp(p, 0f, 1f) * 255f))
                .ToArray();

            // A Create-mode archive lets only one entry be open at a time, so each stream is
            // disposed before the next entry.
            using var stream = archive.CreateEntry($"images/{item.Id}.gray",
                CompressionLevel.SmallestSize).Open();
            stream.Write(packed);
        }

        using var manifest = archive.CreateEntry("manifest.json",
            CompressionLevel.SmallestSize).Open();
        JsonSerializer.Serialize(manifest, entries, Json);
    }
}
