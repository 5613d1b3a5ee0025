/*
 * App pages with fixed numbers, from Home at 0 to Feedback at 7.
 */
namespace DormeVel.ViewModels;

public enum AppPage
{
    Home = 0,
    Regions = 1,
    Sessions = 2,
    Build = 3,
    Vendor = 4,
    Rolls = 5,
    Settings = 6,
    Feedback = 7,
}
