namespace EmailJanitor.Desktop.Views;

/// <summary>
/// Interaction logic for HelpView.xaml
/// </summary>
public partial class HelpView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// No code-behind logic; behaviour lives in the bound view model.
    /// </summary>
    public HelpView()
    {
        InitializeComponent();
    }
}
