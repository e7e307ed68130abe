/*
 * Runs the static organization policies against fixed inputs and compares each result with a
 * literal expected value. The inputs cover the current-day boundary in a custom eastern time zone,
 * the cutoff that switches protection off, custom folder names, address normalization and subject
 * fingerprints. The tests share nothing except the read-only Eastern zone.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Tests.Abstractions;

public sealed class PolicyTests
{
    // UTC-5, daylight saving (+1 h) from the second Sunday of March to the first Sunday of
    // November at 2:00 AM, as in the eastern United States.
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.CreateCustomTimeZone(
        "Test Eastern", TimeSpan.FromHours(-5), "Test Eastern", "EST", "EDT",
        [
            TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(
                DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 2, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 1, DayOfWeek.Sunday))
        ]);

    /// <summary>
    /// Rows, traced: at 18:30 the latest 17:00 is the same day; at 09:00 it is the previous day; at
    /// exactly 17:00 the boundary is 17:00 itself. On 2024-03-10 the local 02:30 does not exist, so
    /// 03:00 -04:00 is expected. At the second 01:45 on 2024-11-03, the 01:30 expected is the
    /// daylight one at -04:00. 20:00Z is 15:00 local, before the cutoff, so the boundary is 17:00
    /// on November 2, still daylight time.
    /// </summary>
    [Theory]
    [InlineData("2024-01-10T18:30:00-05:00", "17:00", "2024-01-10T17:00:00-05:00")]
    [InlineData("2024-01-10T09:00:00-05:00", "17:00", "2024-01-09T17:00:00-05:00")]
    [InlineData("2024-01-10T17:00:00-05:00", "17:00", "2024-01-10T17:00:00-05:00")]
    [InlineData("2024-03-10T04:00:00-04:00", "02:30", "2024-03-10T03:00:00-04:00")]
    [InlineData("2024-11-03T01:45:00-05:00", "01:30", "2024-11-03T01:30:00-04:00")]
    [InlineData("2024-11-03T20:00:00Z", "17:00", "2024-11-02T17:00:00-04:00")]
    public void Current_day_boundary_is_the_latest_cutoff_on_the_local_clock(string now, string cutoff, string expected)
    {
        var boundary = OrganizationCurrentDayPolicy.GetCurrentDayBoundary(
            DateTimeOffset.Parse(now), TimeOnly.Parse(cutoff), Eastern);

        Assert.Equal(DateTimeOffset.Parse(expected), boundary);
        // DateTimeOffset equality compares only the instant, so the offset is checked on its own
        // to prove the boundary carries the local offset.
        Assert.Equal(DateTimeOffset.Parse(expected).Offset, boundary.Offset);
    }

    [Fact]
    public void Midnight_cutoff_turns_protection_off()
    {
        // The disabled cutoff constant turns protection off and the default cutoff keeps it on.
        Assert.False(OrganizationCurrentDayPolicy.IsProtectionEnabled(OrganizationScanOptions.DisabledDailyCutoff));
        Assert.True(OrganizationCurrentDayPolicy.IsProtectionEnabled(OrganizationScanOptions.DefaultDailyCutoff));
    }

    /// <summary>
    /// Rows: inner and outer spaces are collapsed and trimmed. A blank name, a name with a slash,
    /// "inbox" and "bills" are refused, and each refusal gives an empty name.
    /// </summary>
    [Theory]
    [InlineData("  Work   Projects ", true, "Work Projects")]
    [InlineData("   ", false, "")]
    [InlineData("Work/Projects", false, "")]
    [InlineData("inbox", false, "")]
    [InlineData("bills", false, "")]
    public void Custom_folder_names_are_normalized_or_refused(string? name, bool expected, string expectedName)
    {
        var accepted = OrganizationFolderNamePolicy.TryNormalizeCustomName(name, out var normalized, out var error);

        Assert.Equal(expected, accepted);
        Assert.Equal(expectedName, normalized);
        // An error text is expected exactly when the name is refused.
        Assert.Equal(expected, error.Length == 0);
        if (accepted)
        {
            // A normalized name must come back unchanged when it is normalized again.
            Assert.True(OrganizationFolderNamePolicy.TryNormalizeCustomName(normalized, out var again, out _));
            Assert.Equal(normalized, again);
        }
    }

    [Fact]
    public void Custom_folder_names_over_64_characters_are_refused()
    {
        // 64 characters is the largest accepted length, and the refusal message names the limit.
        Assert.True(OrganizationFolderNamePolicy.TryNormalizeCustomName(new string('a', 64), out _, out _));
        Assert.False(OrganizationFolderNamePolicy.TryNormalizeCustomName(new string('a', 65), out _, out var error));
        Assert.Contains("64", error);
    }

    /// <summary>
    /// Rows: the address is lower-cased and trimmed, the address is taken out of the angle brackets
    /// of a display-name form, and empty or unparsable input gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("User@Example.COM", "user@example.com")]
    [InlineData("  user@example.com  ", "user@example.com")]
    [InlineData("Jane Doe <Jane.Doe@Example.com>", "jane.doe@example.com")]
    [InlineData("", "")]
    [InlineData("not an address", "")]
    public void Addresses_normalize_to_the_bare_lower_case_address(string? address, string expected)
    {
        Assert.Equal(expected, OrganizationIdentity.NormalizeAddress(address));
    }

    [Fact]
    public void Subjects_of_one_kind_share_a_fingerprint()
    {
        // "RE:" and "Fwd:" prefixes, the number and the punctuation are dropped, and the rest is
        // lower-cased.
        Assert.Equal("your order shipped", OrganizationMessagePattern.NormalizeSubject("RE: Fwd: Your order #1234 shipped!"));
        Assert.True(OrganizationMessagePattern.TryCreateFingerprint("Your order #1234 shipped", out var first));
        // Only the order number and the letter case differ from the first subject, so the
        // fingerprint must match.
        Assert.True(OrganizationMessagePattern.TryCreateFingerprint("re: YOUR ORDER 5678 SHIPPED", out var second));
        Assert.True(OrganizationMessagePattern.TryCreateFingerprint("Your invoice is ready", out var other));

        Assert.Equal(first, second);
        Assert.NotEqual(first, other);
        // A fingerprint is 64 upper-case hexadecimal characters.
        Assert.Matches("^[0-9A-F]{64}$", first);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Re: 12345 !!")]
    public void Subjects_without_words_have_no_fingerprint(string? subject)
    {
        // Null and a subject of only a prefix, digits and punctuation both give false with a null
        // fingerprint.
        Assert.False(OrganizationMessagePattern.TryCreateFingerprint(subject, out var fingerprint));
        Assert.Null(fingerprint);
    }
}
