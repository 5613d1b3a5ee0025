namespace DormeVel.Core.Sessions;

/// <summary>
/// A failed service call, carrying the service's stable error code (<c>{ "error": ... }</c> on every
/// non-2xx response) plus how to react: <see cref="Retryable"/> for network failures, timeouts and 5xx;
/// <see cref="RetryAfter"/> for 429s. <see cref="IsUnauthorized"/> flags <c>invalid_token</c>.
/// </summary>
public sealed class SessionUploadException(string error, string message, bool retryable = false, TimeSpan? retryAfter = null)
    : Exception(message)
{
    /// <summary>
    /// The service's error code, which IsUnauthorized tests. Message holds the human-readable text.
    /// </summary>
    public string Error { get; } = error;
    public bool Retryable { get; } = retryable;
    /// <summary>
    /// Null when the service gave no wait time.
    /// </summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;

    /// <summary>
    /// Compares the error code with exact, case-sensitive equality.
    /// </summary>
    public bool IsUnauthorized => Error == "invalid_token";

    /// <summary>The service's free-form <c>detail</c> string for the error when it has one.</summary>
    public string? Detail { get; init; }
}
