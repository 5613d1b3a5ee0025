using System.Collections.Generic;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Vendors;

/// <summary>One item tile's text, split into name, brand (Subtitle), roll and stock.</summary>
public sealed record VendorRowText(string Name, string Subtitle, VendorItemKind? Kind, VendorRoll Core, int? Stock, string Rarity = null, bool Known = false);

/// <summary>One matched item's full picture from its details panel: name with rarity, primary core, attributes, talent, any cores beyond the first, and any rolls read without their value.</summary>
public sealed record VendorPanelText(string Name, string Rarity, VendorRoll Core, IReadOnlyList<VendorRoll> Attributes, string? Talent, IReadOnlyList<VendorRoll>? MoreCores = null, IReadOnlyList<VendorUnreadRoll>? Unread = null);

/// <summary>A roll the panel names without a readable value: its name, the core slot it fills (null for an attribute) and its label's place on the panel.</summary>
public sealed record VendorUnreadRoll(string Name, int? CoreIndex, NormalizedRect Label);
