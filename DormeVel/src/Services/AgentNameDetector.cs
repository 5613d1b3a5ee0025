using System.IO;
using System.Text.RegularExpressions;

namespace DormeVel.Services;

/// <summary>
/// Looks for the player's agent name in the game's own files under Documents, so it can be offered
/// before the first session instead of learned from chat.
/// </summary>
/// <remarks>
/// The game documents no such file: this reads its settings-like text files (newest first) for a
/// value named like an agent, character or player name, in any of the usual shapes
/// (<c>Name=X</c>, <c>Name="X"</c>, <c>&lt;Name&gt;X&lt;/Name&gt;</c>, <c>"name": "X"</c>).
/// </remarks>
public static partial class AgentNameDetector
{
    private static readonly string[] Patterns = ["*.xml", "*.ini", "*.cfg", "*.txt", "*.json"];

    /// <summary>
    /// The agent name found in <paramref name="folder"/> and its subfolders, or in the game's folder
    /// under Documents\My Games when <paramref name="folder"/> is null; null when none is found.
    /// </summary>
    public static string? Find(string? folder)
    {
        try
        {
            folder ??= DefaultFolder();
            if (folder is null || !Directory.Exists(folder)) return null;

            var files = Patterns
                .SelectMany(p => new DirectoryInfo(folder).EnumerateFiles(p, SearchOption.AllDirectories))
                .OrderByDescending(f => f.LastWriteTimeUtc);
            foreach (var file in files)
            {
                if (NameValue().Match(File.ReadAllText(file.FullName)) is { Success: true } match)
                {
                    return match.Groups["name"].Value;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Reading the game's files for the agent name failed", ex);
        }

        return null;
    }

    /// <summary>The game's folder under Documents\My Games, whatever its publisher prefix.</summary>
    private static string? DefaultFolder()
    {
        var myGames = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games");
        return Directory.Exists(myGames)
            ? Directory.EnumerateDirectories(myGames, "*The Division 2").FirstOrDefault()
            : null;
    }

    [GeneratedRegex(@"\b(?:agent|character|player)_?name\b\W{1,4}(?<name>[A-Za-z0-9_-]{3,24})", RegexOptions.IgnoreCase)]
    private static partial Regex NameValue();
}
