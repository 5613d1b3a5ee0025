namespace DormeVel.Core.Vendors;

/// <summary>
/// one vendor item of the catalogue, with its kind, its rarity and any fixed attribute values.
/// </summary>
public sealed record VendorCatalogItem(
    string Name,
    VendorItemKind? Kind,
    string? Rarity,
    IReadOnlyDictionary<string, double>? Fixed = null);
