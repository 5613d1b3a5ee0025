using DormeVel.Core.Vendors;

namespace DormeVel.Core.Rolls;

/// <summary>
/// A read of a vendor panel, graded: what each roll is worth against its own range.
/// <c>Quality</c> is the average of the graded rolls' fractions of their best, each between 0 and 1.
/// </summary>
public sealed record RollCheck(
    DateTimeOffset ReadAt,
    string Name,
    string? Rarity,
    VendorItemKind? Kind,
    IReadOnlyList<GradedRoll> Rolls,
    string? Talent,
    bool Prototype,
    double? Quality)
{
    /// <summary>"80% of max" in one line, followed by each roll and its own grade.</summary>
    public override string ToString()
    {
        // Ungraded rolls print with no percentage, only their text.
        var rolled = string.Join(", ", Rolls.Select(r => $"{r.Roll}{(r.Quality is { } q ? $" {q:P0}" : "")}"));
        return $"{Name ?? "Item"}: {(Quality is { } quality ? $"{quality:P0} of max" : "no rolls graded")}{(Prototype ? " (Prototype)" : "")} [{rolled}]{(Talent is null ? "" : " " + Talent)}";
    }
}

/// <summary>
/// Grades rolls as a fraction of their catalog range's best: the Prototype maximum when the item reads as a
/// Prototype and the roll has one, its ordinary maximum otherwise. A perfect limit grades as 1; a roll without a
/// limit, or a flat roll whose best is at most 1, stays ungraded.
/// </summary>
public static class RollGrader
{
    // Catalog values are rounded to what the screen displays; the game rolls floats.
    private const double Tolerance = 0.05;

    public static RollCheck Grade(VendorPanelText panel, VendorItemKind? kind, IReadOnlyCollection<string> coreNames, DateTimeOffset readAt)
    {
        var catalog = VendorCatalog.Default;
        // The catalog name, when found, replaces the read name everywhere below, so limits are
        // looked up under the catalog's spelling.
        var known = panel.Name is { } n ? catalog.FindItem(n) : null;
        // A kind passed in wins; otherwise the catalog's kind, then whatever the core roll's name
        // implies, which may still leave it null.
        kind ??= known?.Kind ?? KindOfCore(panel.Core);
        var name = known?.Name ?? panel.Name;

        var lines = new List<(VendorRoll Roll, bool Core, RollLimit? Limit)>();
        if (panel.Core is { } core)
        {
            lines.Add((core, true, catalog.LimitOf(core, kind, name, true)));
        }

        foreach (var roll in panel.Attributes)
        {
            // Attribute lines named as core are graded on the core scale of their limit rather
            // than the attribute one.
            var isCore = coreNames.Contains(roll.Name, StringComparer.OrdinalIgnoreCase);
            lines.Add((roll, isCore, catalog.LimitOf(roll, kind, name, isCore)));
        }

        // An item is a Prototype when any roll sits past its ordinary maximum but within its Prototype maximum.
        bool prototype = lines.Any(l => l.Limit is { Perfect: false, PrototypeMax: { } pMax }
            && l.Roll.Value > l.Limit.Max + Tolerance && l.Roll.Value <= pMax + Tolerance);

        // The Prototype flag is decided over all lines first, because one roll past its ordinary
        // maximum moves every other roll's best to its Prototype maximum.
        var graded = lines.Select(l => Grade(l.Roll, l.Core, l.Limit, prototype)).ToList();
        var qualities = graded.Select(g => g.Quality).OfType<double>().ToList();
        // Ungraded rolls are left out of the average rather than counted as zero; with none
        // graded, Quality is null. For example, grades 0.8 and 1 with one ungraded roll average to
        // 0.9.
        return new RollCheck(readAt, name, panel.Rarity ?? known?.Rarity, kind, graded, panel.Talent, prototype,
            qualities.Count == 0 ? null : qualities.Average());
    }

    private static GradedRoll Grade(VendorRoll roll, bool core, RollLimit? limit, bool prototype)
    {
        // Not a catalog line: it still reads, just without a scale to grade it on.
        if (limit is null)
        {
            return new GradedRoll(roll, Max: null, Quality: null, Core: core, Perfect: false);
        }

        if (limit.Perfect)
        {
            return new GradedRoll(roll, Max: limit.Max, Quality: 1, Core: core, Perfect: true);
        }

        // A Prototype's best is its Prototype maximum, where the roll has one; otherwise the ordinary maximum.
        var best = prototype && limit.PrototypeMax is { } pMax ? pMax : limit.Max;

        // A flat roll whose best is at most 1 has no usable scale, so it stays ungraded.
        if (!roll.Percent && best <= 1)
        {
            return new GradedRoll(roll, Max: best, Quality: null, Core: core, Perfect: false);
        }

        // The clamp keeps a roll read slightly above its best, within Tolerance, from grading past
        // 1; a best of 12 and a read of 9 grades 0.75.
        return new GradedRoll(roll, Max: best, Quality: Math.Clamp(roll.Value / best, 0, 1), Core: core, Perfect: false);
    }

    /// <summary>The item kind a core roll's name implies, where it implies one.</summary>
    private static VendorItemKind? KindOfCore(VendorRoll? core) => core?.Name switch
    {
        "Armor" => VendorItemKind.Gear,
        "Weapon Damage" => VendorItemKind.Gear,
        "Skill Tier" => VendorItemKind.Gear,
        _ when core?.Name.EndsWith(" Damage", StringComparison.Ordinal) == true => VendorItemKind.Weapon,
        _ => null
    };
}
