using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Tests.Local;

/// <summary>
/// Runs the service against stubs/schtasks, which records each call's arguments in the file
/// named by SCHTASKS_STUB_LOG.
/// </summary>
public sealed class WindowsDailyScheduleTaskServiceTests : IDisposable
{
    /// <summary>
    /// Unique per test instance, so each test reads only its own calls.
    /// </summary>
    private readonly string _recordPath = Path.Combine(Path.GetTempPath(), $"ej-schtasks-{Guid.NewGuid():N}.log");
    private readonly WindowsDailyScheduleTaskService _service = new(FindStub());

    /// <summary>
    /// Set before any call, so each stub process started by the service inherits the variable and
    /// knows where to record.
    /// </summary>
    public WindowsDailyScheduleTaskServiceTests() =>
        Environment.SetEnvironmentVariable("SCHTASKS_STUB_LOG", _recordPath);

    /// <summary>
    /// File.Delete does nothing when no call created the file.
    /// </summary>
    public void Dispose() => File.Delete(_recordPath);

    [Fact]
    public async Task RegistersTheDailyTaskWithTheTimeAndScheduledModeThenRemovesTheSameTask()
    {
        await _service.ConfigureAsync(" User@Example.com ", new TimeOnly(17, 30), enabled: true, allowWhileClosed: true, CancellationToken.None);
        // A trimmed, lower-case address must reach the same task name as the padded, mixed-case
        // one used to register.
        await _service.RemoveAsync("user@example.com", CancellationToken.None);

        var calls = ReadCalls();
        // Configuring makes exactly one create call and removing makes exactly one delete call,
        // with no extra queries on success.
        Assert.Equal(2, calls.Count);
        string taskName = ArgumentAfter(calls[0], "/TN");
        // The account-specific part follows this fixed folder and prefix.
        Assert.StartsWith(@"E-Mail Janitor\Daily review ", taskName);
        // /F comes right after /Create, so the task is replaced if it already exists.
        Assert.Equal(["/Create", "/F"], calls[0][..2]);
        Assert.Equal("DAILY", ArgumentAfter(calls[0], "/SC"));
        Assert.Equal("17:30", ArgumentAfter(calls[0], "/ST"));
        // The action is the quoted path of the running process followed by the scheduled-mode
        // switch.
        Assert.Equal(
            $"\"{Environment.ProcessPath}\" {WindowsDailyScheduleTaskService.ScheduledOrganizationSwitch}",
            ArgumentAfter(calls[0], "/TR"));
        // The delete reuses the exact task name from the create call.
        Assert.Equal(["/Delete", "/TN", taskName, "/F"], calls[1]);
    }

    [Theory]
    [InlineData(true, false)]
    public async Task RemovesTheTaskWhenTheClosedAppScheduleIsOff(bool enabled, bool allowWhileClosed)
    {
        // Enabled without permission to run while closed counts as off, so only a delete is
        // issued.
        await _service.ConfigureAsync("user@example.com", new TimeOnly(9, 0), enabled, allowWhileClosed, CancellationToken.None);

        var call = Assert.Single(ReadCalls());
        Assert.Equal("/Delete", call[0]);
    }

    [Fact]
    public async Task AFailedRegistrationThrowsWhileRemovingAMissingTaskDoesNot()
    {
        // "false" exits 1 for every call: the create fails, and the query after a failed delete
        // reports no such task.
        var failing = new WindowsDailyScheduleTaskService("false");

        // A failed create exits nonzero and surfaces as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            failing.ConfigureAsync("user@example.com", new TimeOnly(9, 0), true, true, CancellationToken.None));
        // The call completing without throwing is the assertion.
        await failing.RemoveAsync("user@example.com", CancellationToken.None);
    }

    /// <summary>
    /// Each call is one argument per line followed by a "--" line. For example,
    /// "/Delete\n/TN\nX\n/F\n--\n" gives one array of four arguments.
    /// </summary>
    private List<string[]> ReadCalls() =>
        File.ReadAllText(_recordPath).Split("--\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(call => call.TrimEnd('\n').Split('\n')).ToList();

    /// <summary>
    /// Returns the argument right after the first occurrence of the option.
    /// </summary>
    private static string ArgumentAfter(string[] call, string option) =>
        call[Array.IndexOf(call, option) + 1];

    private static string FindStub()
    {
        // Walks up from the test output folder toward the root and takes the first stubs/schtasks
        // found.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            string candidate = Path.Combine(directory.FullName, "stubs", "schtasks");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Reached only when no ancestor folder has the stub, so a missing stub fails every test at
        // construction.
        throw new FileNotFoundException("stubs/schtasks was not found above the test output folder.");
    }
}
