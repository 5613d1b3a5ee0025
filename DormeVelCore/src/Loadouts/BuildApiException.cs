namespace DormeVel.Core.Loadouts;

/// <summary>
/// A refusal from the broadcast service, classified the way the client expects. Callers should not need to
/// parse a message to decide what the player is told.
/// </summary>
public sealed class BuildApiException(string error, string message) : Exception(message)
{
    /// <summary>Machine code from the service.</summary>
    public string Error { get; } = error;

    /// <summary>The service reports that it is not available for this profile.</summary>
    public bool IsNotAvailable => Error == "not_available";

    /// <summary>The token is no longer good.</summary>
    public bool IsUnauthorized => Error == "invalid_token";

    /// <summary>The service's own wording, for surfacing in the log.</summary>
    public string? Detail { get; init; }
}
