using System.IO;
using System.Text;
using Sentry;

namespace DormeVel.Services;

/// <summary>
/// The app's own log: one file a day, <c>app-yyyy-MM-dd.log</c> in <see cref="Directory"/>, each
/// line also handed to <see cref="CrashReporting.Log"/>. Writing never throws: a log that can't be
/// written must not take the app down with it.
/// </summary>
public static class AppLog
{
    private static readonly Lock Gate = new();

    /// <summary>Where the daily files (and the diagnostic traces' folders) are.</summary>
    public static string Directory => AppPaths.LogsDirectory;

    public static void Info(string message) => Write(SentryLogLevel.Info, "INFO ", message, null);

    public static void Warn(string message, Exception? exception = null) =>
        Write(SentryLogLevel.Warning, "WARN ", message, exception);

    public static void Error(string message, Exception? exception = null) =>
        Write(SentryLogLevel.Error, "ERROR", message, exception);

    /// <summary>
    /// Deletes what is in the logs folder (daily files and trace folders) once older than
    /// <paramref name="maxAge"/>, then the oldest until the rest fits in <paramref name="maxBytes"/>.
    /// Today's file is kept.
    /// </summary>
    public static void Prune(TimeSpan maxAge, long maxBytes)
    {
        var folder = new DirectoryInfo(Directory);
        if (!folder.Exists) return;

        var today = FileName(DateTime.Now);
        var entries = folder.EnumerateFileSystemInfos()
            .Where(e => e.Name != today)
            .Select(e => (Entry: e, Bytes: SizeOf(e)))
            .OrderBy(e => e.Entry.LastWriteTimeUtc)
            .ToList();
        var total = entries.Sum(e => e.Bytes);
        var cutoff = DateTime.UtcNow - maxAge;
        foreach (var (entry, bytes) in entries)
        {
            // Oldest first: once one is young enough and the rest fit, so is everything after it.
            if (entry.LastWriteTimeUtc >= cutoff && total <= maxBytes) break;
            try
            {
                if (entry is DirectoryInfo directory) directory.Delete(recursive: true);
                else entry.Delete();
                total -= bytes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Warn($"Could not delete the old log {entry.Name}", ex);
            }
        }
    }

    private static long SizeOf(FileSystemInfo entry) => entry is DirectoryInfo directory
        ? directory.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
        : ((FileInfo)entry).Length;

    private static string FileName(DateTime day) => $"app-{day:yyyy-MM-dd}.log";

    private static void Write(SentryLogLevel level, string label, string message, Exception? exception)
    {
        var now = DateTime.Now;
        var text = new StringBuilder()
            .Append($"{now:yyyy-MM-dd HH:mm:ss.fff} {label} {message}")
            .AppendLine();
        if (exception is not null) text.Append(exception).AppendLine();

        try
        {
            // One writer at a time, so lines from different threads don't interleave. The file is
            // shared for reading and deleting: feedback reads today's tail, Prune deletes old ones.
            using (Gate.EnterScope())
            {
                System.IO.Directory.CreateDirectory(Directory);
                using var stream = new FileStream(Path.Combine(Directory, FileName(now)),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                stream.Write(Encoding.UTF8.GetBytes(text.ToString()));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nowhere left to say it; the crash reporter below still gets the line.
        }

        CrashReporting.Log(level, message, exception);
    }
}
