/*
 * Records for what is read from a vendor: glyph pixel samples, item rolls and fields, and a
 * timestamped item list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DormeVel.Core.Vendors;

public sealed record VendorGlyph(char Char, float[] Pixels);

public sealed record VendorGlyphPiece(float[] Pixels, int Height, int Left, int Right);

public sealed record VendorRoll(string Name, double Value, bool Percent)
{
    /// <summary>
    /// Invariant culture fixes the separators, so a percent roll of 12.34 prints "+12.3% Name" and
    /// a flat 1234.5 prints "+1,234.5 Name".
    /// </summary>
    public override string ToString()
        => $"+{Value.ToString(Percent ? "0.0" : "#,0.##", System.Globalization.CultureInfo.InvariantCulture)}{(Percent ? "%" : "")} {Name}";
}

public sealed record VendorItem(
    string Name,
    string Subtitle,
    VendorItemKind? Kind,
    string? Rarity,
    long? Price,
    int? Stock,
    VendorRoll? Core,
    IReadOnlyList<VendorRoll> Attributes,
    string? Talent,
    bool Selected,
    bool Detailed);

public sealed record VendorReading(DateTimeOffset ReadAt, IReadOnlyList<VendorItem> Items)
{
    /// <summary>
    /// First item flagged Detailed, or null when none is.
    /// </summary>
    public VendorItem? Detailed => Items.FirstOrDefault(i => i.Detailed);
}
