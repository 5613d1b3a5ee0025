namespace DormeVel.Core.Vendors;

/// <summary>What a vendor listing sells; submitted lower-case.</summary>
public enum VendorItemKind
{
    Weapon,
    Gear,
    Mod,

    /// <summary>Caches and anything else without rolls.</summary>
    Other,
}

/// <summary>One vendor the site knows, from <c>GET api/ocr/vendors</c>.</summary>
public sealed record VendorInfo(string Slug, string Name, string? Location, bool IsDarkZone);

/// <summary>
/// A refusal from the vendor service, classified the way the client expects, like
/// <see cref="Loadouts.BuildApiException"/>.
/// </summary>
public sealed class VendorApiException(string error, string message) : Exception(message)
{
    /// <summary>Machine code from the service.</summary>
    public string Error { get; } = error;

    /// <summary>The token is no longer good.</summary>
    public bool IsUnauthorized => Error == "invalid_token";

    /// <summary>The service's own wording, for surfacing in the log.</summary>
    public string? Detail { get; init; }
}
