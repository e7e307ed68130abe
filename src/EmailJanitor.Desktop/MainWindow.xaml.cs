using System.Windows;
using System.Windows.Input;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Desktop;

/// <summary>
/// The shell window; its DataContext is the ConnectionViewModel, which owns navigation.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The saved-accounts header buttons carry their column key in Tag; Shift+click adds a
    /// secondary sort.
    /// </summary>
    private void OnSavedAccountsSortHeaderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string column } || DataContext is not ConnectionViewModel shell)
        {
            return;
        }

        shell.ApplySavedAccountsSortClick(column, (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift);
        e.Handled = true;
    }
}
