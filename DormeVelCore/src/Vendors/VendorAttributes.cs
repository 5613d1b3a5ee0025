namespace DormeVel.Core.Vendors;

/// <summary>reads what a roll row's attributes cell is printed as, against the catalogue.</summary>
public static class VendorAttributes
{
    /// <summary>
    /// the catalogue attribute a read label is closest to. A label that matches none is
    /// returned as read when it looks like a bonus name, and is otherwise not a bonus at all.
    /// </summary>
    public static string? Name(string read)
    {
        var wanted = VendorText.Normalize(read);
        // Labels under three normalised characters are rejected before any matching, since the
        // distance threshold would let them match many short names.
        if (wanted.Length < 3) return null;

        // Allowed misreads grow with label length: one edit up to 11 normalised characters, then
        // one more per six, so a 12-character label tolerates 2. The closest name wins, and on a
        // tie the earlier catalogue name is kept.
        if (VendorCatalog.Closest(read, VendorCatalog.Default.AttributeNames) is { } best) return best;

        // not an attribute the catalogue knows - kept only when it reads like a bonus name.
        return LooksLikeALabel(read) ? read : null;
    }

    /// <summary>a bonus is named in capitals throughout, bar a few connecting words.</summary>
    private static bool LooksLikeALabel(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or all-space text yields no words and is rejected.
        return words.Length > 0 && words.All(w => Connectors.Contains(w, StringComparer.OrdinalIgnoreCase) ||
                                                   (char.IsUpper(w[0]) && w.All(c => char.IsLetter(c) || c is '-' or '/')));
    }

    private static readonly string[] Connectors = { "of", "to", "on", "per", "and", "out", "the" };
}
