using DormeVel.Core.Modules;

namespace DormeVel.Services;

/// <summary>
/// The features the player can switch on and off. Ids are the keys of
/// <see cref="AppSettings.Modules"/>: never change one. Glyphs are Segoe Fluent Icons characters.
/// </summary>
public static class AppModules
{
    public static AppModule Tracking { get; } = new(
        "tracking", "Session tracking",
        "Reads XP, loot and announcements off your screen while you play, and keeps every session.",
        "\uE81C");

    public static AppModule Build { get; } = new(
        "build", "Build reader",
        "Reads your loadout from the inventory screen and opens it in the build planner.",
        "\uE8F1");

    public static AppModule Vendor { get; } = new(
        "vendor", "Vendor reader",
        "Reads a vendor's stock from the game and sends it to the site.",
        "\uE7BF");

    public static AppModule Rolls { get; } = new(
        "rolls", "Roll checker",
        "Grades an item's rolls against the highest it can have.",
        "\uE8EF");

    public static AppModule Overlay { get; } = new(
        "overlay", "In-game overlay",
        "Shows your session and your build over the game.",
        "\uE7F4");

    /// <summary>Serves a page on this PC for streaming software, so it starts off; it shows the session, so it needs tracking.</summary>
    public static AppModule StreamOverlay { get; } = new(
        "stream-overlay", "Stream overlay",
        "A page your streaming software can show: your session's numbers and drops, live.",
        "\uE714")
    {
        OnByDefault = false,
        Requires = "tracking",
    };

    /// <summary>Every module, in the order they are listed.</summary>
    public static IReadOnlyList<AppModule> All { get; } = [Tracking, Build, Vendor, Rolls, Overlay, StreamOverlay];
}
