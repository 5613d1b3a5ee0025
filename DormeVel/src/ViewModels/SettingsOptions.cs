/*
 * Pairs setting values with display names, one record per setting type; equality compares both
 * members, as records do.
 */
using DormeVel.Services;
namespace DormeVel.ViewModels;

public sealed record OverlayPositionOption(OverlayPosition Value, string Name);
public sealed record OverlayLayoutOption(OverlayLayout Value, string Name);
public sealed record UpdateChannelOption(UpdateChannel Value, string Name);
public sealed record LoadoutUpdatesOption(LoadoutUpdates Value, string Name);
public sealed record LanguageOption(string Tag, string Name)
{
    /// <summary>
    /// Without this override, the record's generated ToString would print every member instead of
    /// only the readable name.
    /// </summary>
    public override string ToString() => Name;
}
