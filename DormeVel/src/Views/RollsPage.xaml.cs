/*
 * Code-behind for a page whose constructor only loads its XAML.
 */
namespace DormeVel.Views;

public partial class RollsPage : System.Windows.Controls.UserControl
{
    public RollsPage() => InitializeComponent();
}
