/*
 * When the view becomes visible and its LicenseViewModel is not active, focus moves to the
 * registration key box with the caret after any existing text.
 */
using System.Windows;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Desktop.Views;

/// <summary>
/// Interaction logic for LicenseView.xaml
/// </summary>
public partial class LicenseView : System.Windows.Controls.UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is not true)
        {
            return;
        }

        if (DataContext is not LicenseViewModel { IsActive: false })
        {
            return;
        }

        // Deferred to Input priority so the text box can accept focus once it is shown.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            RegistrationKeyTextBox.Focus();
            RegistrationKeyTextBox.CaretIndex = RegistrationKeyTextBox.Text.Length;
        });
    }
}
