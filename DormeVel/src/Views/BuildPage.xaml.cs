namespace DormeVel.Views;

public partial class BuildPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the build is shown through the page's bindings.
    /// </summary>
    public BuildPage() => InitializeComponent();
}
