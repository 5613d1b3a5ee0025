using System.Text.Json;
using System.Text.Json.Serialization;

namespace DormeVel.Core.Vendors;

/// <summary>
/// The vendor items, brands, talents and attributes the game prints, with what each attribute can roll, read
/// once from the embedded <c>catalog.json</c>. Names are listed in file order, so a caller that keeps the
/// earlier of two equal matches keeps the one the file lists first.
/// </summary>
public sealed class VendorCatalog
{
    private const string Resource = "DormeVel.Core.Vendors.catalog.json";

    private static readonly Lazy<VendorCatalog> Instance = new(Load);

    private readonly Data _data;

    private VendorCatalog(Data data) => _data = data;

    /// <summary>The catalogue shipped with the program.</summary>
    public static VendorCatalog Default => Instance.Value;

    /// <summary>Every item's name, in file order.</summary>
    public IEnumerable<string> ItemNames => _data.Items.Select(i => i.Name);

    /// <summary>Every gear brand, in file order.</summary>
    public IEnumerable<string> BrandNames => _data.Brands;

    /// <summary>Every attribute, in file order.</summary>
    public IEnumerable<string> AttributeNames => _data.Attributes.Select(a => a.Name);

    /// <summary>The item a read names, allowing for misread letters; null when none is close enough.</summary>
    public VendorCatalogItem? FindItem(string read) =>
        Closest(read, ItemNames) is { } name ? _data.Items.First(i => i.Name == name) : null;

    /// <summary>The brand a read names, allowing for misread letters; null when none is close enough.</summary>
    public string? FindBrand(string read) => Closest(read, _data.Brands);

    /// <summary>The talent a read names, allowing for misread letters; null when none is close enough.</summary>
    public string? FindTalent(string read) => Closest(read, _data.Talents);

    /// <summary>Whether the name is one of the catalogue's attributes, as it spells it (any case).</summary>
    public bool IsAttribute(string name) => Attribute(name) is not null;

    /// <summary>Whether the attribute only ever rolls as a percentage; false for one the catalogue doesn't know.</summary>
    public bool IsPercentOnly(string name) => Attribute(name)?.Percent == true;

    /// <summary>
    /// Whether the roll's value is within what its attribute can roll on that kind (any kind when null), on
    /// either scale, Prototype maximum included, or is a fixed value of the item (of any item of that kind when
    /// null). An attribute the catalogue doesn't know has no range to break, so it is plausible; a known one that
    /// doesn't roll on the kind is not.
    /// </summary>
    public bool IsPlausible(VendorRoll roll, VendorItemKind? kind, string? item)
    {
        if (Attribute(roll.Name) is not { } attribute)
            return true;
        var items = item is null ? _data.Items.Where(i => kind is null || i.Kind == kind) : _data.Items.Where(i => Same(i.Name, item));
        var best = items.Select(i => Fixed(i, roll.Name))
            .Concat(kind is null || attribute.Kinds.Contains(kind.Value)
                ? new[] { attribute.Attribute, attribute.Core }.OfType<Scale>().Select(s => (double?)(s.Prototype ?? s.Max))
                : [])
            .Max();
        return roll.Value <= best;
    }

    /// <summary>
    /// What the roll can reach: the item's fixed value as a perfect limit, or else the attribute's ordinary and
    /// Prototype maxima, on the core scale when <paramref name="core"/> (on the other scale when the attribute
    /// has only that one). Null when the attribute is unknown or doesn't roll on the kind (any kind when null).
    /// </summary>
    public RollLimit? LimitOf(VendorRoll roll, VendorItemKind? kind, string? item, bool core)
    {
        if (item is not null && _data.Items.FirstOrDefault(i => Same(i.Name, item)) is { } known && Fixed(known, roll.Name) is { } value)
            return new RollLimit(value, null, true);
        if (Attribute(roll.Name) is not { } attribute || kind is { } k && !attribute.Kinds.Contains(k))
            return null;
        return (core ? attribute.Core ?? attribute.Attribute : attribute.Attribute ?? attribute.Core) is { } scale
            ? new RollLimit(scale.Max, scale.Prototype, false)
            : null;
    }

    /// <summary>The item's fixed value of the attribute, if it has one.</summary>
    private static double? Fixed(VendorCatalogItem item, string attribute) =>
        item.Fixed is { } values && values.TryGetValue(attribute, out var value) ? value : null;

    private AttributeData? Attribute(string name) => _data.Attributes.FirstOrDefault(a => Same(a.Name, name));

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The name closest to the read by edit distance over letters and digits; the earlier on a tie. Reads under
    /// three characters match nothing; one edit is allowed up to 11 characters, then one more per six. The
    /// attribute labels (<see cref="VendorAttributes.Name"/>) are matched by the same rule.
    /// </summary>
    internal static string? Closest(string read, IEnumerable<string> names)
    {
        var wanted = VendorText.Normalize(read);
        if (wanted.Length < 3) return null;

        string? best = null;
        var bestScore = int.MaxValue;
        foreach (var name in names)
        {
            var score = VendorText.Distance(wanted, VendorText.Normalize(name));
            if (score < bestScore) (best, bestScore) = (name, score);
        }
        return bestScore <= Math.Max(1, wanted.Length / 6) ? best : null;
    }

    private static VendorCatalog Load()
    {
        using var stream = typeof(VendorCatalog).Assembly.GetManifestResourceStream(Resource)!;
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        return new VendorCatalog(JsonSerializer.Deserialize<Data>(stream, options)!);
    }

    private sealed record Data(VendorCatalogItem[] Items, string[] Brands, string[] Talents, AttributeData[] Attributes);

    /// <summary>An attribute, the kinds it rolls on, and its maxima as a minor attribute and as a core.</summary>
    private sealed record AttributeData(string Name, bool Percent, VendorItemKind[] Kinds, Scale? Attribute, Scale? Core);

    /// <summary>An ordinary maximum and, where there is one, a Prototype's above it.</summary>
    private sealed record Scale(double Max, double? Prototype);
}
