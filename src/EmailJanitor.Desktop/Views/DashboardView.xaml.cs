namespace EmailJanitor.Desktop.Views;

/// <summary>
/// Interaction logic for DashboardView.xaml
/// </summary>
public partial class DashboardView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// No code-behind logic; behaviour lives in the bound view model.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
    }
}
