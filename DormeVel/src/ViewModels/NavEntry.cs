/*
 * Holds one navigation page's fixed page, label and icon, and an IsShown flag that starts true and
 * notifies bindings when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DormeVel.ViewModels;

/// <summary>One page in the navigation list.</summary>
public sealed partial class NavEntry : ObservableObject
{
    public NavEntry(AppPage page, string label, string icon)
    {
        Page = page;
        Label = label;
        Icon = icon;
        IsShown = true;
    }

    public AppPage Page { get; }

    public string Label { get; }

    public string Icon { get; }

    [ObservableProperty] public partial bool IsShown { get; set; }

    /// <summary>
    /// Controls that show items as text display the label through this.
    /// </summary>
    public override string ToString() => Label;
}
