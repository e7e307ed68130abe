/*
 * Compares a candidate's sender with the saved sender memories for one account and builds a
 * context that says whether a saved folder choice applies, whether that saved folder is missing
 * from the folder list, or whether several saved folders disagree. Describe then turns that
 * context into a user-facing note. The note depends on whether the row is checked and on the row's
 * current and initial destinations. Destination identities are compared ignoring case throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

public sealed record OrganizationDestinationConflictContext(
    OrganizationDestinationConflictKind Kind,
    string SavedDestinationIdentity,
    string SavedDestinationName,
    IReadOnlyCollection<string> SenderDestinationIdentities)
{
    /// <summary>
    /// Shared result for every case with no conflict. Its empty name, empty identity and empty
    /// collection mean Describe returns an empty string for it.
    /// </summary>
    public static OrganizationDestinationConflictContext None { get; } =
        new(OrganizationDestinationConflictKind.None, string.Empty, string.Empty, Array.Empty<string>());
}

public static class OrganizationDestinationConflictPolicy
{
    public static OrganizationDestinationConflictContext BuildContext(
        OrganizationCandidate candidate,
        string accountId,
        IEnumerable<OrganizationSenderMemory>? savedSenderMemory,
        IReadOnlyCollection<string> availableDestinationIdentities)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(availableDestinationIdentities);
        // Protected, DMARC-failed, mixed-sender and spam-cleanup candidates, and those classified
        // as spam threats, skip the memory check. So do calls with no saved memory, a blank
        // account or a blank sender. All of these yield None.
        if (OrganizationAnomalyEvaluator.IsProtected(candidate) || candidate.DmarcFailed || candidate.IsMixedSender || candidate.IsSpamCleanup
            || string.Equals(candidate.ClassificationReason, "SPAM_THREAT_EVIDENCE", StringComparison.OrdinalIgnoreCase)
            || savedSenderMemory is null || string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(candidate.SenderAddress))
        {
            return OrganizationDestinationConflictContext.None;
        }

        string fingerprint;
        // A sender that the fingerprint helper rejects with ArgumentException yields None instead
        // of throwing.
        try { fingerprint = OrganizationSenderMemory.CreateSenderFingerprint(accountId, candidate.SenderAddress); }
        catch (ArgumentException) { return OrganizationDestinationConflictContext.None; }
        var exactFrom = OrganizationIdentity.NormalizeAddress(candidate.SenderAddress);
        // A memory counts only if it is non-null and valid, has exactly the same fingerprint
        // (ordinal comparison), and has the same normalized sender address ignoring case.
        var senderMemories = savedSenderMemory
            .Where(memory => memory is not null && memory.IsValid
                && string.Equals(memory.SenderFingerprint, fingerprint, StringComparison.Ordinal)
                && string.Equals(memory.ExactFrom, exactFrom, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (senderMemories.Length == 0)
        {
            return OrganizationDestinationConflictContext.None;
        }

        // Only the first memory that matches this candidate is used. Any later matches are
        // ignored.
        var exact = senderMemories.FirstOrDefault(memory => OrganizationMemoryPolicy.Matches(memory, candidate, accountId));
        if (exact is not null)
        {
            if (!OrganizationMemoryPolicy.CanSuggestCorrection(exact, candidate))
            {
                return OrganizationDestinationConflictContext.None;
            }

            var saved = exact.DestinationIdentity;
            var name = DisplayName(exact);
            // For example, a saved "Receipts" with "receipts" in the available list gives
            // SavedChoice. If it is absent from the list, the result is SavedFolderMissing.
            var kind = availableDestinationIdentities.Contains(saved, StringComparer.OrdinalIgnoreCase)
                ? OrganizationDestinationConflictKind.SavedChoice
                : OrganizationDestinationConflictKind.SavedFolderMissing;
            return new(kind, saved, name, new[] { saved });
        }

        // With no exact match, the distinct saved destinations for this sender are gathered. Two,
        // such as Receipts and Bills, give SavedChoicesDisagree listing both. One gives None,
        // since there is nothing to disagree about.
        var destinations = senderMemories.Select(memory => memory.DestinationIdentity)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return destinations.Length <= 1
            ? OrganizationDestinationConflictContext.None
            : new(OrganizationDestinationConflictKind.SavedChoicesDisagree, string.Empty, string.Empty, destinations);
    }

    public static string Describe(
        OrganizationDestinationConflictContext context,
        bool isSelected,
        string? currentDestinationIdentity,
        string? initialDestinationIdentity)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Rows that are not checked never get a note, whatever the context kind.
        if (!isSelected || context.Kind == OrganizationDestinationConflictKind.None)
        {
            return string.Empty;
        }

        switch (context.Kind)
        {
            case OrganizationDestinationConflictKind.SavedChoice:
                if (Same(currentDestinationIdentity, context.SavedDestinationIdentity))
                {
                    return string.Empty;
                }

                // The current destination differs from the saved one here. If the row started at
                // the saved folder, a softer reminder is shown. Otherwise the note says this row
                // is set elsewhere and nothing was changed.
                return Same(initialDestinationIdentity, context.SavedDestinationIdentity)
                    ? $"You usually file emails like this from this sender in {context.SavedDestinationName}."
                    : $"Your saved choice for emails like this from this sender is {context.SavedDestinationName}. This one is set to a different folder. Nothing was changed.";
            case OrganizationDestinationConflictKind.SavedFolderMissing:
                return Same(currentDestinationIdentity, context.SavedDestinationIdentity)
                    ? string.Empty
                    : $"Your saved folder for emails like this from this sender, “{context.SavedDestinationName}”, is not in the folder list now, so the usual suggestion is used.";
            case OrganizationDestinationConflictKind.SavedChoicesDisagree:
                // No note is shown while the current destination equals any one of the disagreeing
                // saved destinations.
                return context.SenderDestinationIdentities.Any(identity => Same(currentDestinationIdentity, identity))
                    ? string.Empty
                    : "You saved different folders for this sender before. Check that this one is right.";
            default:
                return string.Empty;
        }
    }

    private static bool Same(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A system-folder memory with no folder value falls through to an empty name. A custom folder
    /// name is trimmed, and a null name becomes empty.
    /// </summary>
    private static string DisplayName(OrganizationSenderMemory memory) => memory.DestinationKind switch
    {
        OrganizationSenderMemoryDestinationKind.SystemFolder when memory.SystemFolder is { } folder => ProFolderNames.GetDisplayName(folder),
        OrganizationSenderMemoryDestinationKind.Trash => "Trash",
        OrganizationSenderMemoryDestinationKind.CustomFolder => memory.CustomFolderName?.Trim() ?? string.Empty,
        _ => string.Empty,
    };
}
