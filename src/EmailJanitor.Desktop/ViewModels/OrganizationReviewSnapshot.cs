/*
 * Records that capture an organization review for one account: each candidate with its destination
 * options, chosen destination, whether sender memory was applied and whether it is selected, plus
 * an optional inbox remainder summary and optional scan counters. OrganizationMailboxScanCounters
 * is the live, bindable form of the counter record. Capture copies its four counts into an
 * OrganizationScanCounterSnapshot, and Update writes a snapshot back through SetProperty. The
 * counts have private setters, so outside code changes them only through Update, while Status can
 * be set directly.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed record OrganizationReviewSnapshot(
    string AccountEmail,
    string AccountId,
    IReadOnlyList<OrganizationReviewCandidateSnapshot> Candidates,
    OrganizationInboxRemainderSummary? InboxRemainder = null,
    OrganizationScanCounterSnapshot? ScanCounters = null);

public sealed record OrganizationReviewCandidateSnapshot(
    OrganizationCandidate Candidate,
    IReadOnlyList<ProFolderOption> DestinationOptions,
    ProFolderOption SelectedDestination,
    bool WasSenderMemoryApplied,
    bool IsSelected);

public sealed record OrganizationScanCounterSnapshot(
    int Scanned,
    int Proposed,
    int CurrentDay,
    int Junk);

public sealed class OrganizationMailboxScanCounters : ObservableObject
{
    private int _scanned;
    private int _proposed;
    private int _currentDay;
    private int _junk;
    /// <summary>
    /// Status reads "Waiting" until a caller assigns a new value.
    /// </summary>
    private string _status = "Waiting";

    public OrganizationMailboxScanCounters(string email)
    {
        AccountEmail = email;
    }

    public string AccountEmail { get; }

    public int ScannedCount
    {
        get => _scanned;
        private set => SetProperty(ref _scanned, value);
    }

    public int ProposedCount
    {
        get => _proposed;
        private set => SetProperty(ref _proposed, value);
    }

    public int CurrentDayProtectedCount
    {
        get => _currentDay;
        private set => SetProperty(ref _currentDay, value);
    }

    public int JunkSkippedCount
    {
        get => _junk;
        private set => SetProperty(ref _junk, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public OrganizationScanCounterSnapshot Capture() =>
        new(ScannedCount, ProposedCount, CurrentDayProtectedCount, JunkSkippedCount);

    /// <summary>
    /// Update replaces all four counts at once, so a snapshot taken by Capture and passed back
    /// restores the same values.
    /// </summary>
    public void Update(OrganizationScanCounterSnapshot counters)
    {
        ScannedCount = counters.Scanned;
        ProposedCount = counters.Proposed;
        CurrentDayProtectedCount = counters.CurrentDay;
        JunkSkippedCount = counters.Junk;
    }
}
