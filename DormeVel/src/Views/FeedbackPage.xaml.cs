namespace DormeVel.Views;

public partial class FeedbackPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; the message form is driven by its bindings.
    /// </summary>
    public FeedbackPage() => InitializeComponent();
}
