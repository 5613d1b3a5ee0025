using System.Text.Json;
using System.Text.Json.Serialization;

namespace DormeVel.Core.Sessions;

/// <summary>
/// The sessions kept on this PC: one JSON file per session, named by its id, plus one slot for a
/// session paused while the app updates itself.
/// </summary>
public sealed class SessionStore(string directory)
{
    /// <summary>The paused session's file; <see cref="LoadAll"/> leaves it out.</summary>
    private const string SuspendedFile = "suspended.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>The folder the session files are in; it is made by the first save.</summary>
    public string Directory { get; } = directory;

    private string SuspendedPath => Path.Combine(Directory, SuspendedFile);

    /// <summary>Every stored session, newest start first. A file that can't be read is skipped.</summary>
    public IReadOnlyList<TrackingSession> LoadAll()
    {
        if (!System.IO.Directory.Exists(Directory))
        {
            return [];
        }

        var sessions = new List<TrackingSession>();
        foreach (var path in System.IO.Directory.EnumerateFiles(Directory, "*.json"))
        {
            if (Path.GetFileName(path) == SuspendedFile)
            {
                continue;
            }

            if (Read(path) is { } session)
            {
                sessions.Add(session);
            }
        }

        return sessions.OrderByDescending(s => s.StartedAt).ToArray();
    }

    /// <summary>Writes the session over any earlier copy of it.</summary>
    /// <exception cref="IOException">The file can't be written.</exception>
    public void Save(TrackingSession session) => Write(PathOf(session), session);

    /// <summary>Removes the session's file; one never saved is no error.</summary>
    public void Delete(TrackingSession session)
    {
        var path = PathOf(session);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Without an account only the newest <paramref name="keep"/> sessions stay on disk, besides
    /// the active one, which is never deleted; the rest are.
    /// </summary>
    /// <returns>The sessions kept, newest first, without the active one.</returns>
    public IReadOnlyList<TrackingSession> PruneWithoutAccount(int keep, Guid? activeSessionId)
    {
        var others = LoadAll().Where(s => s.Id != activeSessionId).ToArray();
        foreach (var session in others.Skip(keep))
        {
            Delete(session);
        }

        return others.Take(keep).ToArray();
    }

    /// <summary>Keeps the session in the paused slot, replacing one already there.</summary>
    /// <exception cref="IOException">The file can't be written.</exception>
    public void Suspend(TrackingSession session) => Write(SuspendedPath, session);

    /// <summary>
    /// The paused session when it ended no more than <paramref name="within"/> before
    /// <paramref name="now"/>; null when there is none, it is older, or it can't be read.
    /// </summary>
    public TrackingSession? FindSuspended(DateTimeOffset now, TimeSpan within)
        => File.Exists(SuspendedPath) && Read(SuspendedPath) is { } session && now - session.EndedAt <= within
            ? session
            : null;

    /// <summary>Empties the paused slot.</summary>
    public void ClearSuspended()
    {
        if (File.Exists(SuspendedPath))
        {
            File.Delete(SuspendedPath);
        }
    }

    private string PathOf(TrackingSession session) => Path.Combine(Directory, $"{session.Id:D}.json");

    private void Write(string path, TrackingSession session)
    {
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(path, JsonSerializer.Serialize(session, Json));
    }

    private static TrackingSession? Read(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<TrackingSession>(File.ReadAllText(path), Json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
