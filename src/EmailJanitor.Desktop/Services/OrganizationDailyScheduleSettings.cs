/*
 * Holds the daily automatic cleanup schedule and decides when it fires: at most once per local
 * date, at or after the set time, with LastAttemptLocalDate recording the day already tried.
 */
namespace EmailJanitor.Desktop.Services;

public sealed record OrganizationDailyScheduleSettings(
    bool Enabled,
    TimeOnly Time,
    bool AllowWhileClosed,
    DateOnly? LastAttemptLocalDate)
{
    public static OrganizationDailyScheduleSettings Default { get; } = new(
        Enabled: false,
        Time: new TimeOnly(9, 0),
        AllowWhileClosed: false,
        LastAttemptLocalDate: null);

    public OrganizationDailyScheduleSettings WithUserConfiguration(
        bool enabled,
        TimeOnly time,
        bool allowWhileClosed,
        DateTimeOffset now)
    {
        bool timingWasChanged = Enabled != enabled || Time != time;
        // Enabling the schedule or changing its time clears the day's attempt only while the new
        // time is still ahead today. Example: at 10:00, moving the time to 14:00 lets it run at
        // 14:00, while moving it to 08:00 keeps the stored date.
        bool canRunTodayAfterSave = TimeOnly.FromDateTime(now.DateTime) < time;
        DateOnly? attemptDate = enabled && timingWasChanged && canRunTodayAfterSave
            ? null
            : LastAttemptLocalDate;

        // Running while the app is closed is stored only for an enabled schedule.
        return this with
        {
            Enabled = enabled,
            Time = time,
            AllowWhileClosed = enabled && allowWhileClosed,
            LastAttemptLocalDate = attemptDate
        };
    }

    public bool IsDue(DateTimeOffset now)
    {
        if (!Enabled)
        {
            return false;
        }

        // Uses the clock time of now as given, without converting its offset.
        DateTime local = now.DateTime;
        DateOnly today = DateOnly.FromDateTime(local);
        if (LastAttemptLocalDate == today)
        {
            return false;
        }

        return TimeOnly.FromDateTime(local) >= Time;
    }
}
