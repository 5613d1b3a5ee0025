using System.IO;

namespace DormeVel.Services;

/// <summary>
/// Where the app keeps its files: one per-user data folder under the local application data,
/// plus the presets shipped beside the program.
/// </summary>
public static class AppPaths
{
    /// <summary>The per-user data folder; everything the app writes lives under it.</summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DormeVel");

    public static string SettingsFile { get; } = Path.Combine(DataDirectory, "settings.json");

    /// <summary>The screen areas in use, a <c>RegionProfile</c> as JSON.</summary>
    public static string RegionsFile { get; } = Path.Combine(DataDirectory, "regions.json");

    public static string SessionsDirectory { get; } = Path.Combine(DataDirectory, "sessions");

    public static string LogsDirectory { get; } = Path.Combine(DataDirectory, "logs");

    /// <summary>Saved frames and crops, one folder per snapshot.</summary>
    public static string SnapshotsDirectory { get; } = Path.Combine(DataDirectory, "snapshots");

    /// <summary>The "Division 2 setup" screen areas, shipped beside the program.</summary>
    public static string DefaultRegionsFile { get; } = Path.Combine(AppContext.BaseDirectory, "Presets", "regions.json");

    /// <summary>
    /// Copies the shipped setup to <see cref="RegionsFile"/> when there is none yet; an existing
    /// file, edited or not, is left alone.
    /// </summary>
    public static void EnsureRegionsFile()
    {
        if (File.Exists(RegionsFile)) return;
        Directory.CreateDirectory(DataDirectory);
        File.Copy(DefaultRegionsFile, RegionsFile);
    }
}
