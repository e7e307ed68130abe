using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Classifies the reputation evidence of a proposed Inbox Review organization candidate.
/// This is advisory context only: it never changes the candidate or the action taken.
/// All classification is based on the normalized sender address, never the display name.
/// </summary>
public static class OrganizationSenderReputationPolicy
{
    /// <summary>
    /// Evaluates sender reputation for one candidate.
    /// </summary>
    /// <param name="candidate">The proposed organization candidate.</param>
    /// <param name="accountId">The connected account id used to scope saved reputation memory.</param>
    /// <param name="savedSenderMemory">The user's saved sender preferences, if any.</param>
    /// <param name="companyLookup">Lookup delegate returning a known company name for a normalized sender address.</param>
    /// <returns>The reputation evidence to display; <see cref="OrganizationSenderReputation.None"/> for protected,
    /// exception-marked, or unclassifiable messages.</returns>
    public static OrganizationSenderReputation Evaluate(
        OrganizationCandidate candidate,
        string accountId,
        System.Collections.Generic.IEnumerable<OrganizationSenderMemory>? savedSenderMemory,
        Func<string, string> companyLookup)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(companyLookup);

        // Any one of these signals suppresses all reputation text, so a failed DMARC check or spam
        // evidence never shows a reassuring "known company" label.
        if (OrganizationAnomalyEvaluator.IsProtected(candidate)
            || candidate.DmarcFailed
            || candidate.IsMixedSender
            || candidate.IsSpamCleanup
            || string.Equals(candidate.ClassificationReason, "SPAM_THREAT_EVIDENCE", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(candidate.SenderAddress))
        {
            return OrganizationSenderReputation.None;
        }

        // Saved sender memory wins over the company list: when both match, only the "previously
        // filed" label is shown.
        OrganizationSenderReputation? previouslyFiled = PreviouslyFiled(candidate, accountId, savedSenderMemory);
        if (previouslyFiled is not null)
        {
            return previouslyFiled;
        }

        string company = companyLookup(candidate.SenderAddress);
        return string.IsNullOrWhiteSpace(company)
            ? OrganizationSenderReputation.None
            : new OrganizationSenderReputation(
                OrganizationSenderReputationKind.KnownCompany,
                "Known company: " + company,
                "This sender's email address belongs to " + company + " in the app's built-in company list. " +
                "It is based on the address only (never the display name) and does not prove the email is genuine.");
    }

    private static OrganizationSenderReputation? PreviouslyFiled(
        OrganizationCandidate candidate,
        string accountId,
        System.Collections.Generic.IEnumerable<OrganizationSenderMemory>? savedSenderMemory)
    {
        // Without an account id the fingerprint cannot be scoped to one account, so memory is
        // skipped and the company lookup still runs.
        if (savedSenderMemory is null || string.IsNullOrWhiteSpace(accountId))
        {
            return null;
        }

        string fingerprint;
        try
        {
            // A sender address the fingerprint builder rejects with ArgumentException falls
            // through to the company lookup instead of failing the whole evaluation.
            fingerprint = OrganizationSenderMemory.CreateSenderFingerprint(accountId, candidate.SenderAddress);
        }
        catch (ArgumentException)
        {
            return null;
        }

        string exactFrom = OrganizationIdentity.NormalizeAddress(candidate.SenderAddress);
        // Both the account-scoped fingerprint and the normalized exact address must match, so
        // memory from another account or a similar address is never used.
        OrganizationSenderMemory[] memories = savedSenderMemory
            .Where(memory => memory is not null
                             && memory.IsValid
                             && string.Equals(memory.SenderFingerprint, fingerprint, StringComparison.Ordinal)
                             && string.Equals(memory.ExactFrom, exactFrom, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (memories.Length == 0)
        {
            return null;
        }

        // Memories with no usable folder name are dropped, and names differing only in case count
        // as one folder.
        string[] folders = memories
            .Select(FolderName)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A folder is named only when every matching memory points to the same one; two or more
        // folders give the generic label.
        string label = folders.Length == 1 ? "Previously filed by you: " + folders[0] : "Previously filed by you";
        return new OrganizationSenderReputation(
            OrganizationSenderReputationKind.PreviouslyFiled,
            label,
            "You approved filing email from this exact sender before and chose to remember it " +
            "(saved sender preferences on this PC). This is information only; check this message's folder as usual.");
    }

    private static string FolderName(OrganizationSenderMemory memory)
    {
        // A system folder with no value, or an unknown kind, yields an empty name that the caller
        // discards.
        return memory.DestinationKind switch
        {
            OrganizationSenderMemoryDestinationKind.SystemFolder
                when memory.SystemFolder is not null => ProFolderNames.GetDisplayName(memory.SystemFolder.Value),
            OrganizationSenderMemoryDestinationKind.Trash => "Trash",
            OrganizationSenderMemoryDestinationKind.CustomFolder => memory.CustomFolderName?.Trim() ?? string.Empty,
            _ => string.Empty,
        };
    }
}
