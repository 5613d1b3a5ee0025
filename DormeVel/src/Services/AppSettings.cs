using System.IO;
using System.Text.Json;

namespace DormeVel.Services;

/// <summary>
/// Everything the Settings page and the app remember between runs, stored as JSON in
/// <see cref="AppPaths.SettingsFile"/>. Immutable: a change is <c>Settings with { … }</c>, which
/// <c>MainViewModel.ApplySettings</c> saves and then applies.
/// </summary>
/// <remarks>Enums are stored as numbers, which is why their values are explicit. A property missing
/// from the file keeps its default, so files written by older versions still load.</remarks>
public sealed record AppSettings
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The game's program name, without ".exe".</summary>
    public string ProcessName { get; init; } = "TheDivision2";

    /// <summary>How often the screen is read while tracking, in milliseconds.</summary>
    public int IntervalMs { get; init; } = 1000;

    /// <summary>The OCR language's tag.</summary>
    public string OcrLanguage { get; init; } = "en-US";

    public bool MinimizeToTray { get; init; } = true;
    public bool StartWithWindows { get; init; }
    public bool TrackOnLaunch { get; init; }

    /// <summary>Tracking starts when the game opens and the session ends when it closes.</summary>
    public bool TrackWithGame { get; init; } = true;

    // Shortcuts, as the hotkey box writes them ("Ctrl + F8"); empty means none.
    public string ToggleHotkey { get; init; } = "Ctrl + F8";
    public string BuildHotkey { get; init; } = "Ctrl + F9";
    public string VendorHotkey { get; init; } = "Ctrl + F10";
    public string RollHotkey { get; init; } = "Ctrl + F11";
    public string LoadoutHotkey { get; init; } = "";

    /// <summary>What the active loadout follows: every read, or only its own shortcut.</summary>
    public LoadoutUpdates LoadoutUpdates { get; init; } = LoadoutUpdates.Automatic;

    /// <summary>Upload finished sessions to the signed-in account.</summary>
    public bool SyncSessions { get; init; } = true;

    /// <summary>Record a diagnostic trace of each run under the logs folder.</summary>
    public bool DiagnosticTrace { get; init; }

    /// <summary>The player's agent name; empty while unknown.</summary>
    public string AgentName { get; init; } = "";

    /// <summary>A name found in the game's files that the player said isn't theirs, so it isn't offered again.</summary>
    public string? DeclinedAgentName { get; init; }

    /// <summary>Whether the sign-in card has been answered, either way.</summary>
    public bool SignInAnswered { get; init; }

    /// <summary>How the stream overlay page lays itself out; null until the page has sent one.</summary>
    public StreamOverlayLook? StreamOverlayLook { get; init; }

    public OverlayPosition OverlayPosition { get; init; } = OverlayPosition.TopRight;

    /// <summary>The in-game overlay's size as a factor: 1 is as designed.</summary>
    public double OverlayScale { get; init; } = 1;

    public bool OverlayHideFromCapture { get; init; }
    public OverlayLayout OverlayLayout { get; init; } = OverlayLayout.Full;

    /// <summary>The localhost port the stream overlay page is served on.</summary>
    public int StreamOverlayPort { get; init; } = 8765;

    /// <summary>The chosen update channel; null follows the installed build's.</summary>
    public UpdateChannel? UpdateChannel { get; init; }

    /// <summary>The features switched on or off by the player, by <c>AppModule.Id</c>; a module
    /// missing here uses its own default.</summary>
    public IReadOnlyDictionary<string, bool>? Modules { get; init; }

    /// <summary>These settings with the player's choice for one module recorded.</summary>
    public AppSettings WithModule(string id, bool on) => this with
    {
        Modules = new Dictionary<string, bool>(Modules ?? new Dictionary<string, bool>()) { [id] = on },
    };

    /// <summary>
    /// Reads the settings file, or writes one with the defaults when there is none.
    /// </summary>
    /// <exception cref="JsonException">The file isn't settings JSON.</exception>
    /// <exception cref="IOException">The file can't be read or written.</exception>
    public static AppSettings LoadOrCreate(string path)
    {
        if (!File.Exists(path))
        {
            var defaults = new AppSettings();
            defaults.Save(path);
            return defaults;
        }

        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json)
            ?? throw new JsonException($"{path} holds no settings.");
    }

    /// <exception cref="IOException">The file can't be written.</exception>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
