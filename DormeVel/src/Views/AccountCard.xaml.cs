namespace DormeVel.Views;

public partial class AccountCard : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the account's state and sign-in come from its bindings.
    /// </summary>
    public AccountCard() => InitializeComponent();
}
