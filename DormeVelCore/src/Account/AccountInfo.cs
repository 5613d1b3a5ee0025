namespace DormeVel.Core.Account;

/// <summary>Signed-in identity from GET /api/account; Features gates app capabilities.</summary>
public sealed record AccountInfo(long Id, string Name, string Role, string? Image = null, AccountFeatures Features = default);
/// <summary>App capabilities; every field defaults off so a bare token yields the basic view.</summary>
public readonly record struct AccountFeatures(
    bool BuildPlanner = false, bool ActiveLoadout = false, bool VendorSubmissions = false);
