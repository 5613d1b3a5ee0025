namespace DormeVel.Core.Events;

/// <summary>The loot the game draws an icon for, and the key of each icon.</summary>
public static class LootIcons
{
    private static readonly Dictionary<string, string> Icons = new[]
    {
        "E-Credits", "Field Recon Data", "Steel", "Ceramics", "Polycarbonate", "Carbon Fiber", "Electronics",
        "Titanium", "Exotic Components", "Optimization Cache", "Named Cache", "Apparel Cache",
        "Crafting Material Cache", "Proficiency Cache", "Key", "Stash Key",
    }.ToDictionary(n => n, n => n.ToLowerInvariant().Replace(' ', '-'), StringComparer.OrdinalIgnoreCase);

    public static IEnumerable<string> Names => Icons.Keys;

    /// <summary>The icon key of a known name; null when the game draws no icon for it.</summary>
    public static string? For(string name) => Icons.GetValueOrDefault(name);
}
