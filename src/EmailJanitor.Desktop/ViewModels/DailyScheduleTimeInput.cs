/*
 * Splits a TimeOnly into zero-padded 12-hour hour, minute and AM/PM text for a daily schedule
 * input, and rebuilds a time from those parts. TryCompose validates digits, ranges and an exact
 * uppercase meridiem before converting to 24-hour time. MeridiemOptions exposes the two allowed
 * meridiem values as a read-only list.
 */
namespace EmailJanitor.Desktop.ViewModels;

public static class DailyScheduleTimeInput
{
    private static readonly string[] Meridiems = ["AM", "PM"];

    /// <summary>
    /// The list wraps the array, so callers cannot change the shared values through it.
    /// </summary>
    public static IReadOnlyList<string> MeridiemOptions { get; } = Array.AsReadOnly(Meridiems);

    public static string GetHourText(TimeOnly time)
    {
        var hour = time.Hour % 12;
        if (hour == 0)
        {
            hour = 12;
        }
        // Two-digit padding: 7 PM gives "07", and midnight gives "12".
        return hour.ToString("00");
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
        if (string.Equals(meridiem, "AM", StringComparison.OrdinalIgnoreCase))
        {
            return "PM";
        }
        else if (string.Equals(meridiem, "PM", StringComparison.OrdinalIgnoreCase))
        {
            return "AM";
        }
        // Any value other than AM or PM, in any casing, falls back to "AM".
        return "AM";
    }

    public static string Format(string hourText, string minuteText, string meridiem)
    {
        // The parts are joined as given, with no null handling or trimming.
        return $"{hourText}:{minuteText} {meridiem}";
    }

    public static bool TryCompose(string? hourText, string? minuteText, string? meridiem, out TimeOnly time)
    {
        time = default;

        // Hour and minute may each be one or two digits, so minute "5" parses as 5, while "60" and
        // "13" fail the range checks.
        if (!IsAsciiDigits(hourText) || !IsAsciiDigits(minuteText) ||
            !int.TryParse(hourText, out var hour) || !int.TryParse(minuteText, out var minute) ||
            hour is < 1 or > 12 || minute is < 0 or > 59)
        {
            return false;
        }

        var isAm = string.Equals(meridiem, "AM", StringComparison.Ordinal);
        var isPm = string.Equals(meridiem, "PM", StringComparison.Ordinal);
        if (!isAm && !isPm)
        {
            return false;
        }

        // 12 AM becomes 0, 12 PM stays 12, and 9 PM becomes 21.
        var hour24 = hour % 12;
        if (isPm)
        {
            hour24 += 12;
        }

        time = new TimeOnly(hour24, minute);
        return true;
    }

    private static bool IsAsciiDigits(string? value)
    {
        // The whitespace check also rejects null before Length is read.
        return !string.IsNullOrWhiteSpace(value) && value.Length <= 2 && value.All(char.IsAsciiDigit);
    }
}
