/*
 * Code-behind for a view whose data context is a BasicCleanViewModel. It moves keyboard focus when
 * the confirmation overlay appears, passes sort-header clicks to the view model, and lets Escape
 * cancel an open confirmation. It also exposes IsProMode as a bindable flag.
 */
using System.Windows;
using System.Windows.Input;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Desktop.Views;

/// <summary>
/// Interaction logic for BasicCleanView.xaml
/// </summary>
public partial class BasicCleanView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Registered as a bool dependency property with a default of false, so XAML bindings and
    /// styles can set it.
    /// </summary>
    public static readonly DependencyProperty IsProModeProperty =
        DependencyProperty.Register(nameof(IsProMode), typeof(bool), typeof(BasicCleanView),
            new PropertyMetadata(false));

    public bool IsProMode
    {
        get => (bool)GetValue(IsProModeProperty);
        set => SetValue(IsProModeProperty, value);
    }

    public BasicCleanView()
    {
        InitializeComponent();
    }

    private void OnConfirmationVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (ConfirmationOverlay.Visibility != Visibility.Visible)
        {
            return;
        }

        // Default focus to non-destructive action when the delete prompt is shown.
        Dispatcher.InvokeAsync(() =>
        {
            // Queued at Input priority so that focus is set only after the overlay has become
            // visible. The button receives both logical and keyboard focus.
            KeepReviewingButton.Focus();
            Keyboard.Focus(KeepReviewingButton);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnBasicReviewSortHeaderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string column })
        {
            return;
        }

        if (DataContext is not BasicCleanViewModel vm)
        {
            return;
        }

        // Holding Shift adds this column to the current sort instead of replacing it. The column
        // name comes from the header's Tag string.
        var extendSort = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        vm.ApplyReviewSortClick(column, extendSort);
        e.Handled = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape is consumed only when a confirmation is open and its cancel command can run.
        // Otherwise the key passes on to other handlers.
        if (DataContext is not BasicCleanViewModel vm || !vm.IsConfirmationOpen)
        {
            return;
        }

        if (!vm.CancelConfirmationCommand.CanExecute(null))
        {
            return;
        }

        vm.CancelConfirmationCommand.Execute(null);
        e.Handled = true;
    }
}
