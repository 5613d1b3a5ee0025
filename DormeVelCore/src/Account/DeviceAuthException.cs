using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DormeVel.Core.Account;

/// <summary>The device flow completed abnormally — denied, expired, or refused — so stop polling.</summary>
public sealed class DeviceAuthException(string error, string message) : Exception(message)
{
    /// <summary>The server's OAuth error code (access_denied, expired_token, …).</summary>
    public string Error { get; } = error;
}
