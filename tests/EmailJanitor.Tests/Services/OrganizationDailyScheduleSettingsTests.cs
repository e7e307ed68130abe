/*
 * Checks when daily schedule settings count as due, and how a user's change of time treats an
 * attempt already made today. All times fall on one fixed day at a one-hour offset.
 */
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Tests.Services;

public sealed class OrganizationDailyScheduleSettingsTests
{
    private static readonly DateOnly Today = new(2025, 3, 10);

    private static DateTimeOffset At(string time) =>
        new(Today.ToDateTime(TimeOnly.Parse(time)), TimeSpan.FromHours(1));

    /// <summary>
    /// With 09:00 set, a minute early is not due and the exact time is due. A late hour is not due
    /// once today has an attempt, and the disabled row is not due.
    /// </summary>
    [Theory]
    [InlineData(true, "08:59", null, false)]
    [InlineData(true, "09:00", null, true)]
    [InlineData(true, "23:00", 0, false)]
    [InlineData(false, "10:00", null, false)]
    public void IsDueFromTheSetTimeOncePerDay(bool enabled, string now, int? lastAttemptDaysAgo, bool expected)
    {
        var settings = new OrganizationDailyScheduleSettings(
            enabled,
            new TimeOnly(9, 0),
            false,
            lastAttemptDaysAgo is int days ? Today.AddDays(-days) : null);

        Assert.Equal(expected, settings.IsDue(At(now)));
    }

    [Theory]
    [InlineData(true, "18:00", "12:00", true)]
    [InlineData(true, "11:00", "12:00", false)]
    [InlineData(true, "09:00", "08:00", false)]
    [InlineData(false, "18:00", "12:00", false)]
    public void WithUserConfigurationClearsTodaysAttemptOnlyWhenTheNewTimeIsAhead(
        bool enabled, string time, string now, bool cleared)
    {
        var ranToday = new OrganizationDailyScheduleSettings(true, new TimeOnly(9, 0), true, Today);

        var changed = ranToday.WithUserConfiguration(enabled, TimeOnly.Parse(time), true, At(now));

        // Rows one and two differ only in whether 12:00 has passed the new time. Row three keeps
        // the date even though 09:00 is ahead of 08:00, and its time equals the 09:00 already set.
        Assert.Equal(cleared ? null : Today, changed.LastAttemptLocalDate);
        // True is passed for this flag, yet the disabled row expects false, so the flag follows
        // enabled.
        Assert.Equal(enabled, changed.AllowWhileClosed);
    }
}
