/*
 * Decides when a remembered per-sender correction is recorded, when it applies to a message, when
 * it may be offered as an editable suggestion, and when it may authorize the message's proposed
 * action. CreateCorrection stamps ClassifierVersion 1, and Matches and CanSuggestCorrection accept
 * only version-1 memories, so a memory with any other version is neither matched nor suggested.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

public static class OrganizationMemoryPolicy
{
    /// <summary>
    /// The with-expression returns a copy, so fields not set here, such as DestinationKind and
    /// SystemFolder, keep the values of the passed memory.
    /// </summary>
    public static OrganizationSenderMemory CreateCorrection(OrganizationSenderMemory memory, OrganizationCandidate message)
    {
        return memory with
        {
            ExactFrom = OrganizationIdentity.NormalizeAddress(message.SenderAddress),
            SubjectFragment = OrganizationMessagePattern.NormalizeSubject(message.Subject),
            ApprovedIntent = message.ClassificationIntent,
            ClassifierVersion = 1,
            MixedAddress = message.IsMixedSender
        };
    }

    public static bool Matches(
        OrganizationSenderMemory memory,
        OrganizationCandidate message,
        string accountId)
    {
        // The stored ExactFrom must equal the normalized sender, and the memory's own Matches must
        // also agree on account, sender and subject.
        return memory.ClassifierVersion == 1
            && memory.IsValid
            && memory.ExactFrom == OrganizationIdentity.NormalizeAddress(message.SenderAddress)
            && memory.Matches(accountId, message.SenderAddress, message.Subject);
    }

    /// <summary>
    /// Whether a reviewed verdict may be offered as an editable suggestion for this message.
    /// A trash verdict is never suggested for a protected contact or for bills, receipts,
    /// renewals and security mail.
    /// </summary>
    public static bool CanSuggestCorrection(OrganizationSenderMemory memory, OrganizationCandidate message)
    {
        var canSuggest = !message.WasContentRuleApplied
            && !message.IsSpamCleanup
            && !message.DmarcFailed
            && !message.BodyInspectionFailed
            && memory.ClassifierVersion == 1
            && !string.IsNullOrWhiteSpace(memory.ApprovedIntent)
            && memory.ApprovedIntent == message.ClassificationIntent;
        if (canSuggest)
        {
            // For example, a Trash memory on a "receipt" message yields false even after every
            // earlier check passed.
            var isUnsafeTrash = memory.DestinationKind == OrganizationSenderMemoryDestinationKind.Trash
                && (message.WasContactProtected
                    || message.ClassificationIntent is "bill" or "receipt" or "renewal" or "security");
            canSuggest = !isUnsafeTrash;
        }

        return canSuggest;
    }

    public static bool CanAuthorize(
        OrganizationSenderMemory memory,
        OrganizationCandidate message)
    {
        // A step of 0 or 14 refuses, as does a mixed sender on either side.
        if (message.ClassificationStep is < 1 or > 13
            || message.IsMixedSender
            || memory.MixedAddress
            || message.DmarcFailed
            || message.BodyInspectionFailed
            || message.WasContentRuleApplied
            || memory.ApprovedIntent != message.ClassificationIntent)
        {
            return false;
        }

        // A Trash memory authorizes only trash recommendations, and a system-folder memory only a
        // move to exactly the proposed folder.
        return message.IsTrashRecommendation
            ? memory.DestinationKind == OrganizationSenderMemoryDestinationKind.Trash
            : memory.DestinationKind == OrganizationSenderMemoryDestinationKind.SystemFolder
                && memory.SystemFolder == message.ProposedFolder;
    }
}
