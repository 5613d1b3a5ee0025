namespace DormeVel.Services;

using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Sentry;
using DormeVel.Core.Account;

/// <summary>
/// Crash and error reporting via Sentry. Nothing is set up unless the build carries a DSN.
/// </summary>
public static class CrashReporting
{
    /// <summary>The DSN baked into the assembly's metadata by the build, or <see langword="null"/>
    /// when there is none, in which case nothing is sent.</summary>
    public static string? BuildDsn => typeof(CrashReporting).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "SentryDsn")?.Value;

    public static IDisposable Start()
    {
        var dsn = BuildDsn;
        // Blank or non-https DSNs leave Sentry uninitialised; callers still get a disposable.
        if (string.IsNullOrWhiteSpace(dsn) || !dsn.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return new NoOp();
        }
        return SentrySdk.Init(options =>
        {
            options.Dsn = dsn;
            options.Release = "dormevel@" + (typeof(CrashReporting).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
            options.Environment = "production";
            options.IsGlobalModeEnabled = true;
            // No personal data is attached by default.
            options.SendDefaultPii = false;
            options.AutoSessionTracking = true;
            // Structured logs, sent through Log.
            options.EnableLogs = true;
        });
    }

    /// <summary>Tags reports with the signed-in account's id, name, role and site; clears the user
    /// when signed out.</summary>
    public static void SetUser(AccountInfo? account, Uri site) => SentrySdk.ConfigureScope(scope =>
        scope.User = account is null
            ? new SentryUser()
            : new SentryUser
            {
                Id = account.Id.ToString(CultureInfo.InvariantCulture),
                Username = account.Name,
                Other =
                {
                    ["role"] = account.Role,
                    ["site"] = site.Authority,
                },
            });

    /// <summary>Sends a structured log line, scrubbed, with the exception's text as an attribute.
    /// Warnings and errors keep their level; anything else goes out as info.</summary>
    public static void Log(SentryLogLevel level, string message, Exception? exception)
    {
        // With Sentry off, the message and exception are not formatted or scrubbed.
        if (!SentrySdk.IsEnabled)
        {
            return;
        }
        var exceptionText = exception is null ? null : Scrub(exception.ToString());
        Action<SentryLog> configure = log =>
        {
            if (exceptionText is not null)
            {
                log.SetAttribute("exception", exceptionText);
            }
        };
        switch (level)
        {
            case SentryLogLevel.Warning:
                // The message goes in as an argument to "{0}", so braces in it are not read as
                // placeholders.
                SentrySdk.Logger.LogWarning(configure, "{0}", Scrub(message));
                break;
            case SentryLogLevel.Error:
                SentrySdk.Logger.LogError(configure, "{0}", Scrub(message));
                break;
            default:
                SentrySdk.Logger.LogInfo(configure, "{0}", Scrub(message));
                break;
        }
    }

    /// <summary>The user's profile path is redacted before text leaves the machine.</summary>
    static string Scrub(string text) => UserProfile.Length == 0
        ? text
        : text.Replace(UserProfile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Read once per process; the profile path doesn't change while the app runs.
    /// </summary>
    static readonly string UserProfile =
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static void Capture(Exception exception) => SentrySdk.CaptureException(exception);

    public static bool IsEnabled => SentrySdk.IsEnabled;

    sealed class NoOp : IDisposable
    {
        public void Dispose()
        {
        }
    }

    /// <returns>Whether the report was accepted for sending.</returns>
    public static async Task<bool> SendFeedbackAsync(
        string message, string? email, string? name, bool includeLog)
    {
        var hint = new SentryHint();
        // Feedback is still sent when the log is missing or unreadable, just without the
        // attachment.
        if (includeLog && ReadTodaysLog() is { } log)
        {
            hint.AddAttachment(log, "app.log", AttachmentType.Default, "text/plain");
        }

        SentrySdk.CaptureFeedback(
            new SentryFeedback(message, email, name), out var result, hint: hint);
        // Only an accepted report is flushed; otherwise the caller gets false straight away.
        if (result is not CaptureFeedbackResult.Success)
        {
            AppLog.Warn($"Feedback not sent: {result}");
            return false;
        }
        // The process keeps running afterwards, so flush for a short while only.
        await SentrySdk.FlushAsync(TimeSpan.FromSeconds(5));
        return true;
    }

    /// <summary>The tail of today's log, at most <paramref name="maxBytes"/>, with the profile path
    /// scrubbed.</summary>
    static byte[]? ReadTodaysLog(int maxBytes = 512 * 1024)
    {
        try
        {
            var path = Path.Combine(AppLog.Directory, $"app-{DateTime.Now:yyyy-MM-dd}.log");
            if (!File.Exists(path))
            {
                return null;
            }
            // Shared read/write/delete so the logger can keep writing and rotating while this
            // reads.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Capped at maxBytes (512 KiB by default), so the cast to int cannot overflow.
            var length = (int)Math.Min(stream.Length, maxBytes);
            // Seeks back from the end to take the newest part of the log.
            stream.Seek(-length, SeekOrigin.End);
            var bytes = new byte[length];
            stream.ReadExactly(bytes);
            // Scrubbed as it is read, not rewritten in the live log.
            return Encoding.UTF8.GetBytes(Scrub(Encoding.UTF8.GetString(bytes)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Could not read the app log for feedback", ex);
            return null;
        }
    }
}
