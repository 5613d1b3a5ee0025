using DormeVel.Core.Vendors;

namespace DormeVel.Core.Events;

/// <summary>OCR-tolerant comparison of two reads.</summary>
public static class TextSimilarity
{
    /// <summary>The edit distance between two strings.</summary>
    public static int Distance(string a, string b) => VendorText.Distance(a, b);

    /// <summary>1 for equal strings, falling towards 0 as edits approach the longer one's length.</summary>
    public static double Ratio(string a, string b)
    {
        var longest = Math.Max(a.Length, b.Length);
        return longest == 0 ? 1 : 1 - (double)Distance(a, b) / longest;
    }
}
