/*
 * Code-behind for the sessions page; its constructor only loads its XAML.
 */
namespace DormeVel.Views;

public partial class SessionsPage : System.Windows.Controls.UserControl
{
    public SessionsPage() => InitializeComponent();
}
