/*
 * Code-behind for a view whose constructor only loads its XAML.
 */
using DormeVel.ViewModels;

namespace DormeVel.Views;

public partial class SessionStatsView : System.Windows.Controls.UserControl
{
    public SessionStatsView() => InitializeComponent();
}
