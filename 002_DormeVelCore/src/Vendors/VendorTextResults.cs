using System.Collections.Generic;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Vendors;

/// <summary>One ghost row's display strings.</summary>
public sealed record VendorRowText(string Name, string Subtitle, VendorItemKind? Kind, VendorRoll Core, int? Stock, string Rarity = null, bool Known = false);

/// <summary>One matched item's full picture for the lighter "I have N" panel: name with rarity, primary core, attributes, talent, any cores beyond the first, and any unread identical copies.</summary>
public sealed record VendorPanelText(string Name, string Rarity, VendorRoll Core, IReadOnlyList<VendorRoll> Attributes, string? Talent, IReadOnlyList<VendorRoll>? MoreCores = null, IReadOnlyList<VendorUnreadRoll>? Unread = null);

/// <summary>An unread identical copy of a multi stock held name: its slice of the card and its core.</summary>
public sealed record VendorUnreadRoll(string Name, int? CoreIndex, NormalizedRect Label);
