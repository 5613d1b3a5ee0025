namespace DormeVel.Core.Account;
/// <summary>Provider-avatar URL vetting used by the desktop client and website account chip.</summary>
public static class AvatarUrl
{
    /// <summary>Only the official provider CDN hosts may influence desktop or browser content.</summary>
    private static readonly string[] Hosts = ["cdn.discordapp.com", "lh3.googleusercontent.com"];
    /// <summary>Absolute URL when it is HTTPS on an allowed host and default port.</summary>
    public static Uri? Validate(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps &&
        u.IsDefaultPort &&
        Hosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase) ? u : null;
    /// <summary>First valid letter or digit as initial.</summary>
    public static string Initial(string? name) =>
        (name?.FirstOrDefault(char.IsLetterOrDigit) is { } c and not '\0') ? char.ToUpperInvariant(c).ToString() : "?";
}
