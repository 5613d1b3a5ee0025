using DormeVel.Core.Vendors;

namespace DormeVel.Core.Rolls;

/// <summary>A vendor roll with the band and quality read off it, when an item is showing.</summary>
public sealed record GradedRoll(
    VendorRoll Roll, double? Max, double? Quality, bool Core,
    bool Perfect = false);
