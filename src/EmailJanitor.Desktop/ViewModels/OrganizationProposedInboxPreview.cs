/*
 * Predicts the Inbox after approval. It takes the remainder messages from each account snapshot,
 * drops those that selected candidates will move, and sorts by account email, then newest first.
 * Only snapshots whose remainder reports complete message details contribute.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed record OrganizationProposedInboxMessage(
    string AccountEmail,
    OrganizationInboxRemainderMessageViewModel Details);

public static class OrganizationProposedInboxPreview
{
    public static IReadOnlyList<OrganizationProposedInboxMessage> Build(
        IEnumerable<OrganizationReviewSnapshot> snapshots,
        IEnumerable<OrganizationCandidate> selected)
    {
        // Supplemental-source candidates are skipped, so their matching Inbox messages stay
        // listed. Keys pair a lowercased account id with the UID, so differences in id casing
        // between candidates and snapshots still match.
        var moving = selected
            .Where(item => !item.IsSupplementalSource)
            .Select(item => (item.AccountId.ToLowerInvariant(), item.MessageUid))
            .ToHashSet();

        // In the descending date order, messages with a null ReceivedAt sort last, because the
        // default comparer ranks null below every value.
        return snapshots
            .Where(snapshot => snapshot.InboxRemainder?.HasCompleteMessageDetails == true)
            .SelectMany(snapshot => snapshot.InboxRemainder!.Messages
                .Where(message => !moving.Contains((snapshot.AccountId.ToLowerInvariant(), message.MessageUid)))
                .Select(message => new OrganizationProposedInboxMessage(
                    snapshot.AccountEmail,
                    new OrganizationInboxRemainderMessageViewModel(message))))
            .OrderBy(item => item.AccountEmail, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(item => item.Details.Message.ReceivedAt)
            .ToArray();
    }
}
