namespace DormeVel.Views;

public partial class SettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the settings form is driven by its bindings.
    /// </summary>
    public SettingsPage() => InitializeComponent();
}
