using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DormeVel.Core.Loadouts;

/// <summary>One equipment slot's pick.</summary>
/// <param name="Alternatives">Fallbacks for <paramref name="Item"/>, in preference order.</param>
public sealed record PieceRequest(string Slot, string Item, bool Sure, IReadOnlyList<string> Alternatives);

/// <summary>One talent pick.</summary>
public sealed record SkillRequest(string Name, bool Sure, IReadOnlyList<string> Alternatives);

/// <summary>
/// The loadout POST body, derived from a Skill Check: weapons, gear and skills, each pick with its
/// confidence and fallbacks, plus the specialization a sure Signature Weapon names. A missing
/// reading yields a request with nothing in it rather than an error.
/// </summary>
public sealed partial record BuildRequest(
    IReadOnlyList<PieceRequest> Weapons,
    IReadOnlyList<PieceRequest> Gear,
    IReadOnlyList<SkillRequest> Skills,
    string? Specialization = null)
{
    /// <summary>Cap on the "alternatives" list when building the request body.</summary>
    public const int MaxAlternatives = 4;

    /// <summary>Longest reference sent; longer ones are cut to this length.</summary>
    public const int MaxRefLength = 120;

    /// <summary>Weapon slots; the Signature Weapon is not one of them.</summary>
    private static readonly (LoadoutSlot Slot, string Key)[] WeaponSlots =
    [
        (LoadoutSlot.Primary, "primary"),
        (LoadoutSlot.Secondary, "secondary"),
        (LoadoutSlot.Sidearm, "sidearm"),
    ];

    /// <summary>Gear slots.</summary>
    private static readonly (LoadoutSlot Slot, string Key)[] GearSlots =
    [
        (LoadoutSlot.Mask, "mask"),
        (LoadoutSlot.Backpack, "backpack"),
        (LoadoutSlot.Chest, "chest"),
        (LoadoutSlot.Gloves, "gloves"),
        (LoadoutSlot.Holster, "holster"),
        (LoadoutSlot.Kneepads, "kneepads"),
    ];

    /// <summary>True when the reading supplied nothing to build with.</summary>
    public bool IsEmpty => Weapons.Count == 0 && Gear.Count == 0 && Skills.Count == 0;

    /// <summary>
    /// Builds the request from a Skill Check. When the Signature Weapon is sure, its own qualifier is
    /// the specialization.
    /// </summary>
    public static BuildRequest FromReading(LoadoutReading reading)
    {
        // Skill1 comes before Skill2 only by the enum's declared order of those two members.
        var skills = reading.Slots
            .Where(s => s.Slot is LoadoutSlot.Skill1 or LoadoutSlot.Skill2)
            .OrderBy(s => s.Slot)
            .Select(ToSkill)
            .OfType<SkillRequest>()
            .ToArray();

        // Only the first Signature Weapon slot is consulted; an unsure reading gives no
        // specialization even when its name carries a qualifier.
        var weapon = reading.Slots.FirstOrDefault(s => s.Slot == LoadoutSlot.Signature);
        string? specialization = weapon is not null && weapon.IsSure && weapon.Best is { } best
            ? SpecializationOf(best.Name)
            : null;

        // Output order follows the slot tables, not the reading; table slots absent from the
        // reading, or with nothing to pick, are skipped, and reading slots outside the tables are
        // ignored.
        PieceRequest[] BuildPieces((LoadoutSlot Slot, string Key)[] slots) =>
            slots.Select(s => reading.Slots.FirstOrDefault(r => r.Slot == s.Slot) is { } slot ? ToPiece(slot, s.Key) : null)
                .OfType<PieceRequest>()
                .ToArray();

        return new(BuildPieces(WeaponSlots), BuildPieces(GearSlots), skills, specialization);
    }

    /// <summary>
    /// The parenthesized qualifier at the end of a Signature Weapon's name, lower-cased with its
    /// words joined by hyphens in their original order. Null when the name carries none.
    /// </summary>
    public static string? SpecializationOf(string signatureWeapon)
    {
        // Blank entries are dropped from the split, so doubled or edge spaces inside the
        // parentheses never yield empty segments or stray hyphens.
        var match = SpecializationName().Match(signatureWeapon);
        return match is not null && match.Success
            ? string.Join('-', match.Groups[1].Value.ToLowerInvariant()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            : null;
    }

    /// <summary>
    /// The qualifier must sit in parentheses at the very end, with only trailing whitespace after
    /// it, and hold 1 to 40 letters or spaces; "Rifle (Sharp Shooter)" yields "sharp-shooter",
    /// while digits or a hyphen inside the parentheses give no match.
    /// </summary>
    [GeneratedRegex(@"\(([A-Za-z ]{1,40})\)\s*$")]
    private static partial Regex SpecializationName();

    /// <summary>The body as JSON, ready to POST to /loadout/scan.</summary>
    public string ToJson(string? name = null) => Body(name).ToJsonString();

    /// <summary>
    /// The same body for POST /loadout/score, with a <c>specialization</c> marker when the
    /// Signature Weapon reading names one.
    /// </summary>
    public string ToLoadoutJson()
    {
        var body = Body(name: null);
        if (Specialization is not null)
        {
            // Added only to the score body; the scan body never carries a specialization.
            body["specialization"] = Specialization;
        }

        return body.ToJsonString();
    }

    private JsonObject Body(string? name)
    {
        JsonNode Piece(PieceRequest piece)
        {
            var node = new JsonObject { ["slot"] = piece.Slot, ["item"] = piece.Item };
            ApplyAlternatives(node, piece.Sure, piece.Alternatives);
            return node;
        }

        var body = new JsonObject();
        if (!string.IsNullOrWhiteSpace(name))
        {
            // A null, empty or blank name leaves the key out; otherwise it is sent trimmed.
            body["name"] = name.Trim();
        }

        // The three arrays are always written, even when empty, so a request built from a missing
        // reading still has every key.
        body["weapons"] = new JsonArray(Weapons.Select(Piece).ToArray());
        body["gear"] = new JsonArray(Gear.Select(Piece).ToArray());
        body["skills"] = new JsonArray(Skills.Select(SkillNode).ToArray());
        return body;
    }

    /// <summary>A slot's pick: the first reference of its best match, or null when there is none.</summary>
    private static PieceRequest? ToPiece(SlotReading slot, string key)
    {
        var best = slot.Best;
        if (best is null)
        {
            return null;
        }

        // A best match whose items carry no names yields no reference, and the slot is then left
        // out entirely rather than sent with an empty item.
        var primary = Refs(best).FirstOrDefault();
        if (primary is null)
        {
            return null;
        }

        // A sure match carries no fallbacks; an unsure one carries what the weaker matches named.
        IEnumerable<string> fallbacks = slot.IsSure ? [] : slot.Matches.Skip(1).SelectMany(Refs);
        // Candidates are the best match's later references first, then those of weaker matches, so
        // the strongest guess's own aliases lead the alternatives list.
        return new(key, primary, slot.IsSure, Alternatives(primary, Refs(best).Skip(1).Concat(fallbacks)));
    }

    /// <summary>One guess's item as a skill pick — its clearest name, or null when it names nothing.</summary>
    private static SkillRequest? ToSkill(SlotReading slot)
    {
        var best = slot.Best;
        if (best is null || best.Items.Count == 0)
        {
            return null;
        }

        // Every item in the best match becomes a name; only the first is the pick, the rest join
        // its alternatives, and the pick counts as sure only when the match named a single item.
        string[] names = best.Items.Select(i => Ref(i.Names[0])).ToArray();
        IEnumerable<string> fallbacks = slot.IsSure
            ? []
            : slot.Matches.Skip(1).Where(m => m.Items.Count > 0).Select(m => Ref(m.Items[0].Names[0]));
        // A sure slot whose best match names two items still comes out unsure, so its talent is
        // written as an object rather than a bare string.
        return new(names[0], slot.IsSure && names.Length == 1, Alternatives(names[0], names.Skip(1).Concat(fallbacks)));
    }

    /// <summary>
    /// The references one guess resolves to: every name of every item it names, each written as
    /// its slug where the item has one.
    /// </summary>
    private static IEnumerable<string> Refs(SlotMatch match) =>
        match.Items.SelectMany(item => item.Names.Select((name, i) =>
        {
            var alias = item.SlugAt(i);
            return Ref(alias is { Length: > 0 } ? alias : name);
        }));

    /// <summary>The guess's other references, in preference order, minus the pick itself.</summary>
    private static string[] Alternatives(string item, IEnumerable<string> candidates) =>
        candidates
            .Where(c => c != item)
            .Distinct()
            .Take(MaxAlternatives)
            .ToArray();

    /// <summary>Trims a reference and caps its length.</summary>
    private static string Ref(string value)
    {
        var trimmed = value.Trim();
        // A reference of 130 characters after trimming is sent as its first 120.
        return trimmed.Length <= MaxRefLength ? trimmed : trimmed[..MaxRefLength];
    }

    /// <summary>
    /// One talent as JSON: a bare string when it is sure and offers nothing else to fall back on,
    /// otherwise an object with its name and whichever of "sure" and "alternatives" apply.
    /// </summary>
    internal static JsonNode SkillNode(SkillRequest skill)
    {
        // A bare string stands for a sure talent with no fallbacks, matching how ApplyAlternatives
        // would write nothing extra for it.
        if (skill.Sure && skill.Alternatives.Count == 0)
        {
            return skill.Name;
        }

        var node = new JsonObject { ["name"] = skill.Name };
        ApplyAlternatives(node, skill.Sure, skill.Alternatives);
        return node;
    }

    /// <summary>
    /// Writes <c>"sure": false</c> when a pick is unsure, and its alternatives when it has any.
    /// </summary>
    internal static void ApplyAlternatives(JsonObject node, bool sure, IReadOnlyList<string> alternatives)
    {
        // Sure picks omit the flag, so a missing "sure" key means sure.
        if (!sure)
        {
            node["sure"] = false;
        }

        if (alternatives.Count > 0)
        {
            node["alternatives"] = new JsonArray(alternatives.Select(a => (JsonNode)a).ToArray());
        }
    }
}
