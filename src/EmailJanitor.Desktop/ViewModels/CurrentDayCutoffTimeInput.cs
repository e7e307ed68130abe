/*
 * Converts between a TimeOnly and the three text parts of a 12-hour clock input (hour, minute,
 * AM/PM), then validates and rebuilds a time from those parts. The Get methods split a time into
 * display pieces: the hour has no padding and the minute always has two digits. TryCompose
 * reverses the split. Both Format overloads produce "h:mm AM"-style text.
 */
namespace EmailJanitor.Desktop.ViewModels;

public static class CurrentDayCutoffTimeInput
{
    public static string GetHourText(TimeOnly time)
    {
        // 24-hour to 12-hour conversion: 0 and 12 both give 0 here and are shown as 12, so
        // midnight and noon read "12"; 15 gives "3".
        var hour = time.Hour % 12;
        if (hour == 0)
        {
            hour = 12;
        }
        return hour.ToString();
    }

    public static string GetMinuteText(TimeOnly time)
    {
        return time.Minute.ToString("00");
    }

    public static string GetMeridiem(TimeOnly time)
    {
        return time.Hour < 12 ? "AM" : "PM";
    }

    public static string ToggleMeridiem(string meridiem)
    {
        // Only "AM" in any casing turns into PM; every other value, including null or "xyz",
        // yields "AM".
        return string.Equals(meridiem, "AM", StringComparison.OrdinalIgnoreCase) ? "PM" : "AM";
    }

    public static string Format(string? hourText, string? minuteText, string? meridiem)
    {
        // Null parts become empty, and trailing spaces are trimmed, so a missing meridiem gives
        // "9:05" rather than "9:05 ".
        return $"{hourText ?? string.Empty}:{minuteText ?? string.Empty} {meridiem ?? string.Empty}".TrimEnd();
    }

    public static string Format(TimeOnly time)
    {
        // Invariant culture keeps the designators as AM/PM whatever the user's culture; 21:05
        // gives "9:05 PM".
        return time.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static bool TryCompose(string? hourText, string? minuteText, string? meridiem, out TimeOnly time)
    {
        time = default;

        // Digit checks run before int.TryParse so signs or spaces that TryParse would accept are
        // rejected; the minute must be exactly two digits, so "5" fails while "05" passes.
        if (!IsHourDigits(hourText)
            || !IsTwoAsciiDigits(minuteText)
            || !int.TryParse(hourText, out var hour)
            || !int.TryParse(minuteText, out var minute)
            || hour is < 1 or > 12
            || minute is < 0 or > 59)
        {
            return false;
        }

        // Only exact uppercase "AM" or "PM" is accepted here.
        var isAm = string.Equals(meridiem, "AM", StringComparison.Ordinal);
        var isPm = string.Equals(meridiem, "PM", StringComparison.Ordinal);
        if (!isAm && !isPm)
        {
            return false;
        }

        // 12 AM becomes 0, 12 PM stays 12, and 7 PM becomes 19.
        var hour24 = hour % 12;
        if (isPm)
        {
            hour24 += 12;
        }

        time = new TimeOnly(hour24, minute);
        return true;
    }

    private static bool IsHourDigits(string? value)
    {
        return value is
        {
            Length: >= 1 and <= 2
        } && value.All(char.IsAsciiDigit);
    }

    private static bool IsTwoAsciiDigits(string? value)
    {
        return value is
        {
            Length: 2
        } && value.All(char.IsAsciiDigit);
    }
}
