namespace DormeVel.Views;

public partial class VendorPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the vendor's items are listed and edited through bindings.
    /// </summary>
    public VendorPage() => InitializeComponent();
}
