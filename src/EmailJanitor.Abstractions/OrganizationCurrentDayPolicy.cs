namespace EmailJanitor.Abstractions;

/// <summary>
/// Current-day protection: mail received at or after the most recent daily cutoff stays in the
/// Inbox until a later run. A cutoff of 12:00 AM turns the protection off.
/// </summary>
public static class OrganizationCurrentDayPolicy
{
    public static bool IsProtectionEnabled(TimeOnly cutoff) =>
        cutoff != OrganizationScanOptions.DisabledDailyCutoff;

    /// <summary>
    /// The latest moment at or before now when the local clock of the zone read the cutoff time;
    /// mail received at or after it is current-day mail. A cutoff skipped by a daylight-saving
    /// change falls at the end of the skipped hour; a repeated one at its first occurrence.
    /// </summary>
    public static DateTimeOffset GetCurrentDayBoundary(DateTimeOffset now, TimeOnly cutoff, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);

        var localNow = TimeZoneInfo.ConvertTime(now, zone);
        var today = DateOnly.FromDateTime(localNow.DateTime);
        var boundary = AtLocalTime(today, cutoff, zone);
        return boundary <= now ? boundary : AtLocalTime(today.AddDays(-1), cutoff, zone);
    }

    private static DateTimeOffset AtLocalTime(DateOnly date, TimeOnly time, TimeZoneInfo zone)
    {
        var local = date.ToDateTime(time, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(local))
        {
            local = local.AddMinutes(1);
        }

        var offset = zone.IsAmbiguousTime(local)
            ? zone.GetAmbiguousTimeOffsets(local).Max()
            : zone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset);
    }
}
