/*
 * Adds a bindable IsSelected flag, false by default, to a standard button. The class gives the
 * flag no behaviour of its own and leaves any effect to the styles or bindings that read it.
 */
using System.Windows;
using System.Windows.Controls;

namespace EmailJanitor.Desktop.Controls;

public sealed class NavigationButton : Button
{
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(
            nameof(IsSelected),
            typeof(bool),
            typeof(NavigationButton),
            new FrameworkPropertyMetadata(false));

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }
}
