using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Desktop.Views;

/// <summary>
/// Interaction logic for OrganizationView.xaml, and the keystroke rules of the hour and minute
/// boxes of the daily cutoff and daily schedule, which SettingsView calls.
/// </summary>
public partial class OrganizationView : UserControl
{
    public OrganizationView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// True when typing or pasting <paramref name="input"/> into the box still leads to a valid
    /// cutoff part: an hour of 1 to 12 in one or two digits, or minutes in exactly two digits
    /// (CurrentDayCutoffTimeInput.TryCompose). A box whose name contains "Hour" holds the hour.
    /// </summary>
    public static bool IsValidDailyCutoffTimePartEdit(TextBox textBox, string input)
        => IsValidTimePartEdit(textBox, input, singleDigitMinuteAllowed: false);

    /// <summary>
    /// As the cutoff rule, but the minutes may also be one digit (DailyScheduleTimeInput.TryCompose).
    /// </summary>
    public static bool IsValidDailyScheduleTimePartEdit(TextBox textBox, string input)
        => IsValidTimePartEdit(textBox, input, singleDigitMinuteAllowed: true);

    /// <summary>
    /// True once no further digit could make the cutoff hour valid: two digits, or one of 2 to 9.
    /// </summary>
    public static bool ShouldAdvanceFromDailyCutoffHour(string text) => IsCompleteHour(text);

    public static bool ShouldAdvanceFromDailyScheduleHour(string text) => IsCompleteHour(text);

    private static bool IsValidTimePartEdit(TextBox textBox, string input, bool singleDigitMinuteAllowed)
    {
        ArgumentNullException.ThrowIfNull(textBox);
        if (string.IsNullOrEmpty(input) || !input.All(char.IsAsciiDigit))
        {
            return false;
        }

        // The text the box would hold: the selection is replaced by the input.
        var text = textBox.Text ?? string.Empty;
        var start = Math.Min(textBox.SelectionStart, text.Length);
        var length = Math.Min(textBox.SelectionLength, text.Length - start);
        var proposed = text.Remove(start, length).Insert(start, input);
        if (proposed.Length > 2 || !int.TryParse(proposed, out var value))
        {
            return false;
        }

        if (textBox.Name.Contains("Hour", StringComparison.Ordinal))
        {
            // "0" may still become "01" to "09"; "00" and anything past 12 cannot.
            return value <= 12 && !(proposed.Length == 2 && value == 0);
        }

        // A single minute digit past 5 can only end as 60 or more, unless one digit is allowed.
        return proposed.Length == 2 ? value <= 59 : singleDigitMinuteAllowed || value <= 5;
    }

    private static bool IsCompleteHour(string text)
        => text is { Length: 2 } && int.TryParse(text, out var hour) && hour is >= 1 and <= 12
           || text is { Length: 1 } && text[0] is >= '2' and <= '9';

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is OrganizationViewModel organization)
        {
            organization.SelectEmptyLegacyFoldersForRemoval = ConfirmEmptyLegacyFolderRemoval;
        }
    }

    /// <summary>
    /// Asks once for the whole verified list: yes removes every folder named, no keeps them all.
    /// </summary>
    private static IReadOnlyList<string> ConfirmEmptyLegacyFolderRemoval(string account, IReadOnlyList<string> folders)
    {
        var text = $"These folders on {account} are now empty:\n\n{string.Join("\n", folders)}\n\nRemove them from the server?";
        var owner = Application.Current?.MainWindow;
        var answer = owner is null
            ? MessageBox.Show(text, "Remove empty folders", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : MessageBox.Show(owner, text, "Remove empty folders", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return answer == MessageBoxResult.Yes ? folders : [];
    }

    /// <summary>
    /// Header buttons carry their column key in Tag; Shift+click adds a secondary sort.
    /// </summary>
    private void OnReviewSortHeaderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string column } || DataContext is not OrganizationViewModel vm)
        {
            return;
        }

        vm.ApplyReviewSortClick(column, (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift);
        e.Handled = true;
    }

    /// <summary>
    /// Escape cancels whichever dialog is open, when its cancel command allows it.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not OrganizationViewModel vm)
        {
            return;
        }

        ICommand? cancel =
            vm.IsSenderMemoryPromptOpen ? vm.CancelSenderMemoryPromptCommand
            : vm.IsConfirmationOpen ? vm.CancelConfirmationCommand
            : vm.IsCancelReviewConfirmationOpen ? vm.KeepReviewCommand
            : vm.IsFirstRunNoticeOpen ? vm.DismissFirstRunOrganizationCommand
            : vm.IsRefileConfirmationOpen ? vm.CancelRefileConfirmationCommand
            : vm.IsUndoConfirmationOpen ? vm.CancelUndoConfirmationCommand
            : vm.IsCustomFolderDeleteConfirmationOpen ? vm.CancelRemoveCustomFolderCommand
            : null;
        if (cancel is null || !cancel.CanExecute(null))
        {
            return;
        }

        cancel.Execute(null);
        e.Handled = true;
    }
}
