/*
 * Checks the derived properties of the run statistics, move and trash result records. It also
 * checks that a moved-message receipt turns into a source candidate and then into a restore
 * request without losing the message identity. Each case builds a record straight from its
 * parameters, with fresh GUIDs where only the count of IDs matters.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Tests.Abstractions;

public sealed class RunAndMoveResultTests
{
    /// <summary>
    /// Rows: 3 organized against Bills 2 + Trash 1 is consistent, and lower-case keys still match.
    /// 4 organized against a total of 3 fails. 0 trashed against Trash:1 fails. 2 selected below 3
    /// organized fails. Bills 2 + Receipts -1 fails even though it sums to the 1 organized.
    /// </summary>
    [Theory]
    [InlineData(5, 3, 1, "Bills:2,Trash:1", true)]
    [InlineData(5, 3, 1, "bills:2,trash:1", true)]
    [InlineData(5, 4, 1, "Bills:2,Trash:1", false)]
    [InlineData(5, 3, 0, "Bills:2,Trash:1", false)]
    [InlineData(2, 3, 1, "Bills:2,Trash:1", false)]
    [InlineData(5, 1, 0, "Bills:2,Receipts:-1", false)]
    public void IsConsistent_checks_the_run_totals(int selected, int organized, int trashed, string counts, bool expected)
    {
        // Turns "Name:n,Name:n" into the destination-count dictionary.
        var destinationCounts = counts.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split(':'))
            .ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
        var run = new OrganizationRunStatistics(
            Guid.NewGuid(), DateTimeOffset.UtcNow, selected, organized, trashed, destinationCounts, null);

        Assert.Equal(expected, run.IsConsistent);
    }

    /// <summary>
    /// Columns: requested, moved, skipped, number of moved IDs, failure. A move is completed when
    /// moved plus skipped covers the request (2 + 1 of 3). It succeeds only when all 3 are moved
    /// with 3 IDs and no failure; a failure of None counts as no failure.
    /// </summary>
    [Theory]
    [InlineData(3, 3, 0, 3, null, true, true)]
    [InlineData(3, 2, 1, 2, null, true, false)]
    [InlineData(3, 2, 0, 2, null, false, false)]
    [InlineData(3, 3, 0, 2, null, true, false)]
    [InlineData(3, 1, 2, 1, OrganizationFailureKind.Cancelled, false, false)]
    [InlineData(3, 3, 0, 3, OrganizationFailureKind.None, true, true)]
    public void Move_result_completed_and_succeeded(
        int requested, int moved, int skipped, int ids, OrganizationFailureKind? failure, bool completed, bool succeeded)
    {
        var result = new OrganizationMoveResult(
            requested, moved, skipped, Enumerable.Range(0, ids).Select(_ => Guid.NewGuid()).ToArray(),
            new Dictionary<string, int>(), failure);

        Assert.Equal(completed, result.Completed);
        Assert.Equal(succeeded, result.Succeeded);
    }

    /// <summary>
    /// A trash move succeeds only with every message moved, a matching ID count and no failure.
    /// </summary>
    [Theory]
    [InlineData(3, 3, 0, 3, null, true)]
    [InlineData(3, 2, 1, 2, null, false)]
    [InlineData(3, 3, 0, 2, null, false)]
    [InlineData(3, 1, 0, 1, BasicCleaningFailureKind.ConnectionInterrupted, false)]
    public void Trash_result_succeeds_only_when_everything_moved(
        int requested, int moved, int skipped, int ids, BasicCleaningFailureKind? failure, bool expected)
    {
        var result = new BasicTrashResult(
            requested, moved, skipped, Enumerable.Range(0, ids).Select(_ => Guid.NewGuid()).ToArray(), failure);

        Assert.Equal(expected, result.Succeeded);
    }

    [Fact]
    public void Receipt_candidate_and_restore_request_keep_the_message_identity()
    {
        // Receipt for UIDVALIDITY 7 and UID 42 in the Receipts folder.
        var receipt = new OrganizationMovedMessageReceipt(
            Guid.NewGuid(), "user@example.com", "Receipts", 7u, 42u, "Receipts",
            "Shop", "shop@example.com", "Your receipt", DateTimeOffset.Parse("2024-05-01T10:00:00Z"));

        var candidate = receipt.CreateCurrentSourceCandidate();
        var restore = OrganizationMoveRequest.CreateRestore(candidate, "INBOX", "Inbox");

        // The candidate must keep the receipt's candidate ID, account, folder, UIDVALIDITY and
        // UID.
        Assert.Equal(
            (receipt.CandidateId, "user@example.com", "Receipts", 7u, 42u),
            (candidate.CandidateId, candidate.AccountId, candidate.FolderFullName, candidate.FolderUidValidity, candidate.MessageUid));
        Assert.Equal((receipt.SenderAddress, receipt.Subject, receipt.ReceivedAt), (candidate.SenderAddress, candidate.Subject, candidate.ReceivedAt));
        // A candidate built from a receipt is marked as a supplemental source.
        Assert.True(candidate.IsSupplementalSource);
        Assert.Same(candidate, restore.Candidate);
        // A restore goes to the given folder and name, is not a trash move and has no ProFolder.
        Assert.Equal(("INBOX", "Inbox", false, (ProFolder?)null), (restore.RestoreFolderFullName, restore.DestinationFolderName, restore.IsTrashDestination, restore.DestinationFolder));
    }
}
