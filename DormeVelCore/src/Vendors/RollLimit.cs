namespace DormeVel.Core.Vendors;

/// <summary>
/// one of a roll row's limits. A limit may carry a prototype's maximum above the ordinary one.
/// </summary>
/// <param name="Max">the ordinary limit.</param>
/// <param name="PrototypeMax">a prototype's above it, where there is one.</param>
/// <param name="Perfect">whether the limit is marked as the maximum.</param>
public sealed record RollLimit(double Max, double? PrototypeMax, bool Perfect);
