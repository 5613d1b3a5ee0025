using System.Windows;

namespace DormeVel.ViewModels;

/// <summary>One way of earning XP, and how much of the session's came from it.</summary>
public sealed record XpSourceViewModel(string Name, string XpText, double Share)
{
    /// <summary>
    /// Share is a fraction, so 0.375 reads "38%"; Filled and Empty divide the row in that
    /// proportion.
    /// </summary>
    public string ShareText => Share.ToString("P0");
    public GridLength Filled => new(Share, GridUnitType.Star);
    public GridLength Empty => new(1 - Share, GridUnitType.Star);
}
