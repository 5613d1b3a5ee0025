namespace DormeVel.Core.Sessions;

/// <summary>
/// Region names retired when their layout was replaced, so readings already relayed keep grouping.
/// </summary>
public static class RetiredRegions
{
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "magazine", "reserve ammo", "ammo", "ammo reserve", "difficulty",
    };

    /// <summary>
    /// Runs of spaces are collapsed and case is ignored. For example, "Reserve   Ammo" matches
    /// "reserve ammo". Leading and trailing spaces are dropped too.
    /// </summary>
    public static bool IsRetired(string name)
        => Names.Contains(string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
}
