namespace DormeVel.Core.Loadouts;

/// <summary>One slotted item in a loadout.</summary>
public sealed record BuildItem(string Slug, string Name);

/// <summary>One row of a loadout: what is slotted at <see cref="Slot"/> and what else could be.</summary>
public sealed record BuildReview(
    string Slot,
    BuildItem Item,
    IReadOnlyList<BuildItem> Alternatives);

/// <summary>
/// A broadcast loadout as it stands for review, with what did not scan.
/// </summary>
public sealed record BuildPreview(
    Uri? PlannerUrl,
    IReadOnlyList<string> Unresolved,
    IReadOnlyList<BuildReview> Review);

/// <summary>
/// What a check of the saved loadout found.
/// </summary>
public sealed record LoadoutUpdate(
    bool Changed,
    long Version,
    Uri? PlannerUrl,
    IReadOnlyList<string> Unresolved,
    IReadOnlyList<BuildReview> Review,
    bool TwitchLinked,
    bool LiveOnTwitch);
