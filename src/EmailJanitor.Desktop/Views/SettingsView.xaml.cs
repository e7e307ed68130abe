/*
 * Restricts what can be typed or pasted into the daily cutoff and schedule time-part text boxes,
 * moves focus from hour to minute once the hour is complete, and flips the meridiem on the
 * organization view model. Validation and advance decisions come from static OrganizationView
 * helpers. Meridiem state lives on the OrganizationViewModel reached through a ConnectionViewModel
 * DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EmailJanitor.Desktop.ViewModels;
namespace EmailJanitor.Desktop.Views;
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Null when the DataContext is not a ConnectionViewModel or has no Organization, in which case
    /// the meridiem click handlers return without changing anything.
    /// </summary>
    private OrganizationViewModel? Organization => (DataContext as ConnectionViewModel)?.Organization;
    /// <summary>
    /// Selecting everything on focus lets the next keystroke replace the whole time part.
    /// </summary>
    private void OnTimePartGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }
    private void OnCutoffPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            // Marking the event handled drops the keystroke, so a character the validator rejects
            // never reaches the text box.
            e.Handled = !OrganizationView.IsValidDailyCutoffTimePartEdit(textBox, e.Text);
        }
    }
    private void OnSchedulePreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            e.Handled = !OrganizationView.IsValidDailyScheduleTimePartEdit(textBox, e.Text);
        }
    }
    private static void HandlePaste(
        object sender,
        DataObjectPastingEventArgs e,
        Func<TextBox, string, bool> isValid)
    {
        // A paste with no Unicode text on the clipboard, or from something other than a TextBox,
        // is cancelled outright.
        if (sender is not TextBox target ||
            !e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, autoConvert: true))
        {
            e.CancelCommand();
            return;
        }

        // A null result becomes an empty string, so the validator always receives a string.
        string pasted = e.SourceDataObject.GetData(
            DataFormats.UnicodeText,
            autoConvert: true) as string ?? string.Empty;

        if (!isValid(target, pasted))
        {
            e.CancelCommand();
        }
    }
    private void OnCutoffPasting(object sender, DataObjectPastingEventArgs e)
    {
        HandlePaste(
            sender,
            e,
            OrganizationView.IsValidDailyCutoffTimePartEdit);
    }
    private void OnSchedulePasting(object sender, DataObjectPastingEventArgs e)
    {
        HandlePaste(
            sender,
            e,
            OrganizationView.IsValidDailyScheduleTimePartEdit);
    }
    private void Advance(TextBox target)
    {
        // Focus is moved later at Input priority rather than inside the TextChanged handler, so it
        // happens after the current text change finishes.
        Dispatcher.InvokeAsync(() =>
        {
            target.Focus();
            Keyboard.Focus(target);
            target.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
    private void OnCutoffHourTextChanged(object sender, TextChangedEventArgs e)
    {
        // Requiring keyboard focus means only user edits advance focus, while text set from
        // bindings leaves it in place.
        if (sender is TextBox textBox &&
            textBox.IsKeyboardFocusWithin &&
            OrganizationView.ShouldAdvanceFromDailyCutoffHour(textBox.Text))
        {
            Advance(CutoffMinuteTextBox);
        }
    }
    private void OnScheduleHourTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox textBox &&
            textBox.IsKeyboardFocusWithin &&
            OrganizationView.ShouldAdvanceFromDailyScheduleHour(textBox.Text))
        {
            Advance(ScheduleMinuteTextBox);
        }
    }
    private void OnCutoffMeridiemClick(object sender, RoutedEventArgs e)
    {
        OrganizationViewModel? organization = Organization;
        if (organization is null)
        {
            return;
        }

        // The toggle helper takes the current meridiem and returns the opposite one, which is
        // written back to the view model.
        organization.DailyCutoffMeridiem =
            CurrentDayCutoffTimeInput.ToggleMeridiem(organization.DailyCutoffMeridiem);
    }
    private void OnScheduleMeridiemClick(object sender, RoutedEventArgs e)
    {
        OrganizationViewModel? organization = Organization;
        if (organization is null)
        {
            return;
        }

        organization.DailyScheduleMeridiem =
            DailyScheduleTimeInput.ToggleMeridiem(organization.DailyScheduleMeridiem);
    }
}
