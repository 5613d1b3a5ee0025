using System;
using System.Windows;

namespace DormeVel.ViewModels;

/// <summary>
/// A bar in the XP-per-hour chart: the height of one session's rate, and the session it stands for.
/// Star-sized rows give it its height, so the chart fills whatever room it's given.
/// </summary>
public sealed record RateBarViewModel(double Height, string ToolTip, bool IsBest, Guid SessionId)
{
    /// <summary>
    /// Height is a fraction of the tallest bar, 0 to 1; Filled and Empty split the column so their
    /// stars always sum to 1, e.g. 0.25 fills a quarter.
    /// </summary>
    public GridLength Filled => new(Height, GridUnitType.Star);
    public GridLength Empty => new(1 - Height, GridUnitType.Star);
}
