/*
 * Code-behind for a page that turns a rectangle drawn on its canvas into a region on the bound
 * editor view model, and resets the canvas view when Fit is clicked.
 */
using System.Windows;
using DormeVel.ViewModels;

namespace DormeVel.Views;

public partial class RegionsPage : System.Windows.Controls.UserControl
{
    public RegionsPage() => InitializeComponent();

    private void OnRegionDrawn(object? sender, Rect bounds) =>
        (DataContext as RegionEditorViewModel)?.AddRegionAt(bounds.X, bounds.Y, bounds.Width, bounds.Height);

    private void OnFitClick(object sender, RoutedEventArgs e) => Canvas.ResetView();
}
