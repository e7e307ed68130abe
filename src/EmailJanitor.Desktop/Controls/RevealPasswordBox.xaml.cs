/*
 * Keeps a masked PasswordBox and a plain TextBox holding the same text, exposed through one
 * Password property that binds two-way by default. A toggle swaps which editor is visible. Typing
 * in either editor sets Password, and the property-change callback then copies the value into both
 * editors. A flag guards those copies so they are not fed back.
 */
using System.Windows;
using System.Windows.Controls;

namespace EmailJanitor.Desktop.Controls;

public partial class RevealPasswordBox
{
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.Register(
            nameof(Password),
            typeof(string),
            typeof(RevealPasswordBox),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnPasswordPropertyChanged));

    /// <summary>
    /// This is true only while SynchronizeEditors writes to the editors, and both change handlers
    /// check it to ignore the events that those writes raise.
    /// </summary>
    private bool _synchronizing;
    private bool _isRevealed;

    public RevealPasswordBox()
    {
        InitializeComponent();
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    private static void OnPasswordPropertyChanged(
        DependencyObject dependencyObject,
        DependencyPropertyChangedEventArgs args)
    {
        var control = (RevealPasswordBox)dependencyObject;
        // A null value from a binding becomes an empty string before it reaches the editors.
        control.SynchronizeEditors((string?)args.NewValue ?? string.Empty);
    }

    private void OnHiddenPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_synchronizing)
        {
            return;
        }

        Password = HiddenPassword.Password;
    }

    private void OnVisiblePasswordChanged(object sender, TextChangedEventArgs e)
    {
        if (_synchronizing)
        {
            return;
        }

        Password = VisiblePassword.Text;
    }

    private void OnToggleVisibility(object sender, RoutedEventArgs e)
    {
        _isRevealed = !_isRevealed;

        HiddenPassword.Visibility = _isRevealed ? Visibility.Collapsed : Visibility.Visible;
        VisiblePassword.Visibility = _isRevealed ? Visibility.Visible : Visibility.Collapsed;
        EyeOpen.Visibility = _isRevealed ? Visibility.Collapsed : Visibility.Visible;
        EyeClosed.Visibility = _isRevealed ? Visibility.Visible : Visibility.Collapsed;

        // Focus moves to the editor that has just been shown. For the plain editor the caret also
        // goes to the end, so typing carries on after the existing text.
        if (_isRevealed)
        {
            VisiblePassword.Focus();
            VisiblePassword.CaretIndex = VisiblePassword.Text.Length;
        }
        else
        {
            HiddenPassword.Focus();
        }
    }

    private void SynchronizeEditors(string password)
    {
        _synchronizing = true;

        try
        {
            // Writing only when the values differ leaves untouched the editor that raised the
            // change.
            if (HiddenPassword.Password != password)
            {
                HiddenPassword.Password = password;
            }

            if (VisiblePassword.Text != password)
            {
                VisiblePassword.Text = password;
            }
        }
        finally
        {
            _synchronizing = false;
        }
    }
}
