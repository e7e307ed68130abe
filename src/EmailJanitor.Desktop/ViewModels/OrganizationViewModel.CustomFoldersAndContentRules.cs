/*
 * Handles three jobs for the organization screen: deleting a custom destination folder, adding and
 * removing keyword content rules, and deciding when a scan may start, including the one-time
 * first-run notice. Folder deletion asks the organization service to remove the server folder,
 * then saves the remaining custom names to the custom-folder store and rebuilds DestinationOptions
 * from them. Content-rule edits build the new rule list, save it to the content-rule store and
 * only then show it. Every awaited step captures Account first and re-checks its SessionId
 * afterwards, so a result from an old connection is dropped. Each save is also folded into a
 * shared mutation task, and the busy flags set here keep CanScan and the first-run continue action
 * blocked while work is in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Removal runs in two stages, server folder first and the local destination list second. The
    /// serverFolderDeleted and serverFolderAbsent flags record how far the first stage got, so the
    /// general catch can say whether server mail was touched.
    /// </summary>
    private async Task ConfirmRemoveCustomFolderAsync()
    {
        var pendingFolder = _pendingCustomFolderDeletion;
        // A missing pending folder, a non-custom folder or no connected account just closes the
        // confirmation, with no server call.
        if (pendingFolder is not { IsCustom: true } || Account is not { } account)
        {
            CancelRemoveCustomFolder();
            return;
        }

        var folderName = pendingFolder.DisplayName;
        var serverFolderDeleted = false;
        var serverFolderAbsent = false;
        // Setting this before the first await turns CancelRemoveCustomFolder into a no-op until
        // the finally block clears it, so the dialog and its pending folder stay put during the
        // delete.
        IsCustomFolderDeleting = true;
        try
        {
            var deletionResult = await _organizationService.DeleteCustomOrganizationFolderAsync(folderName, _lifetime.Token).ConfigureAwait(true);
            // If the account disconnected or a different session connected while the server call
            // ran, the method returns without reporting a status. The finally block still clears
            // the busy flag and closes the dialog.
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            switch (deletionResult.Status)
            {
                // ProtectedFolder and NotEmpty both return before the local list is saved, so the
                // destination stays selectable.
                case OrganizationFolderDeletionStatus.ProtectedFolder:
                    SetCustomFolderStatus($"{folderName} is protected by the server or by E-Mail Janitor and was not removed.", isError: true);
                    return;
                case OrganizationFolderDeletionStatus.NotEmpty:
                    // Chooses singular or plural from the count. For example, 1 gives "1 message"
                    // and 1500 gives "1,500 messages" under a culture that uses comma grouping,
                    // since N0 formats with the current culture.
                    var messageWord = deletionResult.MessageCount == 1 ? "message" : "messages";
                    SetCustomFolderStatus(
                        $"{folderName} contains {deletionResult.MessageCount:N0} {messageWord}. Nothing was removed. "
                        + "Move or empty those messages first, then try again.",
                        isError: true);
                    return;
                case OrganizationFolderDeletionStatus.Deleted:
                    serverFolderDeleted = true;
                    break;
                case OrganizationFolderDeletionStatus.AlreadyAbsent:
                    serverFolderAbsent = true;
                    break;
                default:
                    // Neither flag is set yet, so this exception reaches the general catch and
                    // produces the "could not be removed safely" message.
                    throw new InvalidOperationException("The custom-folder deletion result was not recognized.");
            }

            // Keeps every custom destination except the deleted one, compared case-insensitively.
            // For example, custom options "Receipts", "receipts" and "Travel" with folderName
            // "RECEIPTS" leave ["Travel"].
            var remainingCustomNames = DestinationOptions
                .Where(existing => existing.IsCustom
                    && !string.Equals(existing.DisplayName, folderName, StringComparison.OrdinalIgnoreCase))
                .Select(existing => existing.DisplayName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var saveTask = _customFolderStore.SaveAsync(account.AccountId, remainingCustomNames, _lifetime.Token);
            // Folds this save into the running mutation task, which already covers the earlier
            // saves, so anything awaiting _customFolderMutationTask also waits for this write.
            _customFolderMutationTask = Task.WhenAll(_customFolderMutationTask, saveTask);
            await saveTask.ConfigureAwait(true);
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            // Runs only after the save succeeds in the same session, so the on-screen list never
            // gets ahead of what was stored.
            ApplyCustomFolderNames(remainingCustomNames);
            // The refile destination list is refreshed only while the run drilldown is open.
            if (IsRunDestinationDrilldownOpen)
            {
                RefreshRefileDestinationOptions();
            }

            // Deleted and AlreadyAbsent are the only statuses that reach this point, so the
            // message is picked from those two.
            var doneMessage = deletionResult.Status == OrganizationFolderDeletionStatus.Deleted
                ? $"{folderName} was empty and has been removed from the server and this account's destinations."
                : $"{folderName} has been removed from this account's destinations. No server folder existed.";
            SetCustomFolderStatus(doneMessage, isError: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (OrganizationException organizationError)
        {
            // A service failure with a known kind gets a specific message. It is shown only if the
            // same session is still connected.
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                SetCustomFolderStatus(GetCustomFolderDeletionFailureMessage(organizationError.FailureKind, folderName), isError: true);
            }
        }
        catch
        {
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                // The flags pick the wording. A failure after a server delete warns that the local
                // list is stale, a failure after AlreadyAbsent says no server mail changed, and
                // any earlier failure says nothing was changed.
                var message = serverFolderDeleted
                    ? $"{folderName} was removed from the server, but the local destination list could not be saved. Do not select the stale destination if it reappears after restart."
                    : serverFolderAbsent
                        ? $"No server folder named {folderName} existed, but the local destination list could not be updated. No server mail was changed."
                        : $"{folderName} could not be removed safely. The folder and its messages were left unchanged.";
                SetCustomFolderStatus(message, isError: true);
            }
        }
        finally
        {
            // The flag must be cleared first, otherwise CancelRemoveCustomFolder would return
            // early and leave the confirmation open.
            IsCustomFolderDeleting = false;
            CancelRemoveCustomFolder();
        }
    }

    /// <summary>
    /// Maps each failure kind to its own message. Any kind not listed falls through to the generic
    /// message, which also says the folder was not treated as removed.
    /// </summary>
    private static string GetCustomFolderDeletionFailureMessage(OrganizationFailureKind failureKind, string folderName) =>
        failureKind switch
        {
            OrganizationFailureKind.SessionChanged => $"The connection changed while checking {folderName}. E-Mail Janitor did not retry the delete blindly. Reconnect and verify the folder before trying again.",
            OrganizationFailureKind.ProviderError => $"The email provider could not complete the safe removal of {folderName}. The folder was not treated as removed.",
            OrganizationFailureKind.FolderUnavailable => $"{folderName} could not be verified on the server. No destructive follow-up was attempted.",
            OrganizationFailureKind.FolderChanged => $"{folderName} changed while it was being removed. E-Mail Janitor stopped rather than risk deleting messages.",
            _ => $"{folderName} could not be removed safely. The folder was not treated as removed.",
        };

    private void CancelRemoveCustomFolder()
    {
        // Keeps the confirmation and pending folder in place while a delete is in flight, so
        // the dialog cannot be closed out from under it.
        if (IsCustomFolderDeleting)
        {
            return;
        }

        IsCustomFolderDeleteConfirmationOpen = false;
        _pendingCustomFolderDeletion = null;
        // Raised by hand so bindings re-read the title and detail after the pending folder has
        // been cleared.
        OnPropertyChanged(nameof(CustomFolderDeleteTitle));
        OnPropertyChanged(nameof(CustomFolderDeleteDetail));
    }

    /// <summary>
    /// Rebuilds the destinations as the locked defaults followed by the custom names, deduplicated
    /// and sorted case-insensitively. Names that fail OrganizationFolderNamePolicy normalization
    /// are dropped, and the normalized form is the one added.
    /// </summary>
    private void ApplyCustomFolderNames(IEnumerable<string> folderNames)
    {
        // The selection is remembered by name because ResetDestinationOptions replaces the option
        // objects.
        var selectedRuleDestinationName = SelectedContentRuleDestination?.DisplayName;
        ResetDestinationOptions();

        foreach (var name in folderNames.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            if (OrganizationFolderNamePolicy.TryNormalizeCustomName(name, out var normalized, out _))
            {
                DestinationOptions.Add(ProFolderOption.CreateCustom(normalized));
            }
        }

        if (!string.IsNullOrWhiteSpace(selectedRuleDestinationName))
        {
            // Re-selects the option with the same name. If that destination no longer exists,
            // FirstOrDefault yields null and clears the rule's destination.
            SelectedContentRuleDestination = DestinationOptions.FirstOrDefault(option =>
                string.Equals(option.DisplayName, selectedRuleDestinationName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Locked defaults always come first, in their own order, ahead of any custom names.
    /// </summary>
    private void ResetDestinationOptions()
    {
        DestinationOptions.Clear();
        foreach (var option in ProFolderOption.LockedDefaults)
        {
            DestinationOptions.Add(option);
        }
    }

    private void SetCustomFolderStatus(string message, bool isError)
    {
        IsCustomFolderStatusError = isError;
        CustomFolderStatus = message;
        // IsCustomFolderStatusSuccess is not assigned here, so its change is raised explicitly
        // after both inputs are set.
        OnPropertyChanged(nameof(IsCustomFolderStatusSuccess));
    }

    private void ClearCustomFolderStatus()
    {
        IsCustomFolderStatusError = false;
        CustomFolderStatus = string.Empty;
        OnPropertyChanged(nameof(IsCustomFolderStatusSuccess));
    }

    /// <summary>
    /// Returns true when there is nothing to save or the pending rule was saved. It returns false
    /// when the rule could not be added, so callers can hold off a scan.
    /// </summary>
    public async Task<bool> SavePendingPreScanRuleAsync()
    {
        if (string.IsNullOrWhiteSpace(NewContentRuleTerms))
        {
            return true;
        }

        if (!CanAddContentRule())
        {
            SetContentRuleStatus("Choose a destination and wait for saved rules to finish loading before continuing.", isError: true);
            return false;
        }

        var account = Account;
        await AddContentRuleAsync().ConfigureAwait(true);
        // AddContentRuleAsync clears NewContentRuleTerms only after a successful save. Empty terms
        // plus a non-error status therefore mean success, while a cancellation or session switch
        // leaves the terms and yields false.
        return Account is not null
            && account is not null
            && Account.SessionId == account.SessionId
            && string.IsNullOrWhiteSpace(NewContentRuleTerms)
            && !IsContentRuleStatusError;
    }

    /// <summary>
    /// Blocks adding while rules are loading or saving, while any dialog is open, when the terms
    /// are blank, or when no destination is chosen.
    /// </summary>
    private bool CanAddContentRule() =>
        IsReady
        && IsAvailable
        && !IsAnyDialogOpen
        && !IsContentRuleLoading
        && !IsContentRuleSaving
        && !string.IsNullOrWhiteSpace(NewContentRuleTerms)
        && SelectedContentRuleDestination is not null;

    private async Task AddContentRuleAsync()
    {
        if (Account is not { } account)
        {
            SetContentRuleStatus("Connect the account before adding a content rule.", isError: true);
            return;
        }

        if (!TryParseContentRuleTerms(NewContentRuleTerms, out var parsedTerms, out var validationMessage))
        {
            SetContentRuleStatus(validationMessage, isError: true);
            return;
        }

        if (SelectedContentRuleDestination is not { } destination)
        {
            SetContentRuleStatus("Choose the destination folder for this rule.", isError: true);
            return;
        }

        // Each rule gets a fresh GUID id in "D" format. It stores the destination by display name,
        // together with whether that destination is custom.
        var rule = new OrganizationContentRule(
            Guid.NewGuid().ToString("D"),
            parsedTerms,
            destination.DisplayName,
            destination.IsCustom);
        var existingRules = ContentRules.Select(item => item.Rule).ToList();
        // Treats a rule as a duplicate when the destination matches and the term sets match
        // case-insensitively. For example, existing terms ["Invoice", "Bill"] to Receipts match
        // new input "bill, invoice" for the same destination.
        if (existingRules.Any(existing =>
                string.Equals(existing.DestinationName, rule.DestinationName, StringComparison.OrdinalIgnoreCase)
                && existing.MatchTerms.Count == rule.MatchTerms.Count
                && existing.MatchTerms.All(term => rule.MatchTerms.Contains(term, StringComparer.OrdinalIgnoreCase))))
        {
            SetContentRuleStatus("That exact content rule already exists for this destination.", isError: true);
            return;
        }

        // existingRules is a new list, so ContentRules shown on screen are unchanged until the
        // save succeeds and ApplyContentRules runs.
        existingRules.Add(rule);
        IsContentRuleSaving = true;
        try
        {
            var saveTask = _contentRuleStore.SaveAsync(account.AccountId, existingRules, _lifetime.Token);
            // Chains this save onto _contentRuleMutationTask, the same way custom-folder saves are
            // chained.
            _contentRuleMutationTask = Task.WhenAll(_contentRuleMutationTask, saveTask);
            await saveTask.ConfigureAwait(true);
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            ApplyContentRules(existingRules);
            // Clearing the input here is the success signal that SavePendingPreScanRuleAsync
            // checks.
            NewContentRuleTerms = string.Empty;
            SetContentRuleStatus($"Rule saved. Matching mail will be proposed to {destination.DisplayName} during interactive Organization review.", isError: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                SetContentRuleStatus("The content rule could not be saved. No routing behavior changed.", isError: true);
            }
        }
        finally
        {
            IsContentRuleSaving = false;
        }
    }

    private bool CanRemoveContentRule(OrganizationContentRuleViewModel? rule) =>
        rule is not null
        && IsReady
        && IsAvailable
        && !IsAnyDialogOpen
        && !IsContentRuleLoading
        && !IsContentRuleSaving;

    private async Task RemoveContentRuleAsync(OrganizationContentRuleViewModel? rule)
    {
        // A null rule or no connected account does nothing and shows no status.
        if (rule is not { } removedRule || Account is not { } account)
        {
            return;
        }

        // Drops every rule whose RuleId matches, compared case-insensitively. The local list is
        // replaced only after the store accepts the shorter list.
        var remaining = ContentRules
            .Where(item => !string.Equals(item.RuleId, removedRule.RuleId, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Rule)
            .ToArray();

        IsContentRuleSaving = true;
        try
        {
            var saveTask = _contentRuleStore.SaveAsync(account.AccountId, remaining, _lifetime.Token);
            _contentRuleMutationTask = Task.WhenAll(_contentRuleMutationTask, saveTask);
            await saveTask.ConfigureAwait(true);
            if (Account is null || Account.SessionId != account.SessionId)
            {
                return;
            }

            ApplyContentRules(remaining);
            SetContentRuleStatus("Content rule removed.", isError: false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            if (Account is not null && Account.SessionId == account.SessionId)
            {
                SetContentRuleStatus("The content rule could not be removed. The saved rule was left unchanged.", isError: true);
            }
        }
        finally
        {
            IsContentRuleSaving = false;
        }
    }

    /// <summary>
    /// Splits on carriage return, line feed, comma and semicolon, trims each entry and removes
    /// duplicates case-insensitively, keeping the first spelling. For example, "Invoice; invoice,\n
    /// Order 42 " becomes ["Invoice", "Order 42"]. The limits apply after deduplication: 1 to 12
    /// terms, each at most 128 characters.
    /// </summary>
    private static bool TryParseContentRuleTerms(string input, out IReadOnlyList<string> terms, out string validationMessage)
    {
        var parsed = (input ?? string.Empty)
            .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (parsed.Length == 0)
        {
            // On each failure the terms are set to an empty array, so the out value is never null.
            terms = Array.Empty<string>();
            validationMessage = "Enter at least one word, phrase, or number.";
            return false;
        }

        if (parsed.Length > 12)
        {
            terms = Array.Empty<string>();
            validationMessage = "Use no more than 12 words, phrases, or numbers in one rule.";
            return false;
        }

        if (parsed.Any(term => term.Length > 128))
        {
            terms = Array.Empty<string>();
            validationMessage = "Each rule entry must be 128 characters or fewer.";
            return false;
        }

        terms = parsed;
        validationMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// Loads the saved rules for each account in turn, using the trimmed, lower-cased email as the
    /// store key, and replaces any earlier run rules. When two accounts hold the same RuleId, the
    /// one loaded last wins. Store failures are not caught here and reach the caller.
    /// </summary>
    public async Task BeginInteractiveContentRuleRunAsync(IEnumerable<string> accountEmails)
    {
        var merged = new List<OrganizationContentRule>();
        foreach (var email in accountEmails)
        {
            // Accounts are loaded one after another, so the order of accountEmails decides which
            // duplicate survives.
            merged.AddRange(await _contentRuleStore.LoadAsync(email.Trim().ToLowerInvariant(), _lifetime.Token).ConfigureAwait(true));
        }

        _interactiveRunContentRules = merged
            .GroupBy(rule => rule.RuleId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .ToArray();
    }

    /// <summary>
    /// Adds a destination option for each run rule whose destination is not already listed. Custom
    /// names are created directly and appended after the existing options. Non-custom names are
    /// looked up among the locked defaults by name.
    /// </summary>
    private void EnsureInteractiveRuleDestinations()
    {
        foreach (var rule in _interactiveRunContentRules)
        {
            if (!DestinationOptions.Any(option => option.DisplayName.Equals(rule.DestinationName, StringComparison.OrdinalIgnoreCase)))
            {
                DestinationOptions.Add(rule.DestinationIsCustom
                    ? ProFolderOption.CreateCustom(rule.DestinationName)
                    : ProFolderOption.LockedDefaults.First(option => option.DisplayName.Equals(rule.DestinationName, StringComparison.OrdinalIgnoreCase)));
            }
        }
    }

    /// <summary>
    /// Merges the run rules with the connected account's own rules. Because the account's rules are
    /// concatenated last, its version wins on a shared RuleId. Rules whose destination is not in
    /// DestinationOptions are left out.
    /// </summary>
    private IReadOnlyList<OrganizationContentRule> GetInteractiveContentRules() =>
        _interactiveRunContentRules
            .Concat(ContentRules.Select(item => item.Rule))
            .GroupBy(rule => rule.RuleId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Where(rule => DestinationOptions.Any(option => string.Equals(option.DisplayName, rule.DestinationName, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

    private void SetContentRuleStatus(string message, bool isError)
    {
        IsContentRuleStatusError = isError;
        ContentRuleStatus = message;
        OnPropertyChanged(nameof(IsContentRuleStatusSuccess));
    }

    private void ClearContentRuleStatus()
    {
        IsContentRuleStatusError = false;
        ContentRuleStatus = string.Empty;
        OnPropertyChanged(nameof(IsContentRuleStatusSuccess));
    }

    /// <summary>
    /// Blocks a scan while busy, while a dialog is open, or while any custom-folder, content-rule,
    /// daily-cutoff or daily-schedule load, save or delete is in flight.
    /// </summary>
    private bool CanScan() =>
        IsAvailable
        && !IsBusy
        && !IsAnyDialogOpen
        && !IsCustomFolderLoading
        && !IsCustomFolderSaving
        && !IsCustomFolderDeleting
        && !IsContentRuleLoading
        && !IsContentRuleSaving
        && !IsDailyCutoffLoading
        && !IsDailyCutoffSaving
        && !IsDailyScheduleLoading
        && !IsDailyScheduleSaving;

    /// <summary>
    /// Requires the notice to be open. Unlike CanScan it does not check IsAnyDialogOpen, but it
    /// keeps the same in-flight checks.
    /// </summary>
    private bool CanContinueFirstRunOrganization() =>
        IsFirstRunNoticeOpen
        && IsAvailable
        && !IsBusy
        && !IsCustomFolderLoading
        && !IsCustomFolderSaving
        && !IsCustomFolderDeleting
        && !IsContentRuleLoading
        && !IsContentRuleSaving
        && !IsDailyCutoffLoading
        && !IsDailyCutoffSaving
        && !IsDailyScheduleLoading
        && !IsDailyScheduleSaving;

    private async Task RequestScanAsync()
    {
        // Failure state from the previous scan is cleared even if no account is connected.
        DeferredQueueScanFailure = null;
        LastScanFailureKind = null;

        if (Account is not { } scanAccount)
        {
            return;
        }

        // On the first scan request for an account, the notice is shown instead of scanning. The
        // scan itself starts from ContinueFirstRunOrganizationAsync.
        if (await ShouldShowFirstRunNoticeAsync(scanAccount).ConfigureAwait(true))
        {
            if (Account is null || Account.SessionId != scanAccount.SessionId)
            {
                return;
            }

            // Guard against a second click before the notice/store marker settles. The marker stays
            // per connected account, so a later session on this computer does not repeat this preview.
            _firstRunNoticeShownThisSession.Add(scanAccount.AccountId);
            await MarkFirstRunNoticeShownSafelyAsync(scanAccount.AccountId).ConfigureAwait(true);
            if (Account is not null && Account.SessionId == scanAccount.SessionId)
            {
                IsFirstRunNoticeOpen = true;
            }

            return;
        }

        // Later requests scan straight away, with user content rules applied and connection
        // failures reported immediately.
        await ScanAsync(applyUserContentRules: true, deferConnectionFailure: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Checks the in-memory set first, so the store is not queried again in the same session.
    /// </summary>
    private async Task<bool> ShouldShowFirstRunNoticeAsync(ConnectedAccountContext account)
    {
        if (_firstRunNoticeShownThisSession.Contains(account.AccountId))
        {
            return false;
        }

        try
        {
            return !await _firstRunNoticeStore.HasBeenShownAsync(account.AccountId, _lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return false;
        }
        catch
        {
            // If we cannot prove the one-time notice has happened, show it.
            return true;
        }
    }

    private async Task MarkFirstRunNoticeShownSafelyAsync(string accountId)
    {
        try
        {
            await _firstRunNoticeStore.MarkShownAsync(accountId, _lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch
        {
            // The in-memory one-per-session guard is already in place. A failed write should not
            // stop the user from reviewing their mail.
        }
    }

    /// <summary>
    /// The guard is checked again because the command can be invoked after the state has changed.
    /// </summary>
    private async Task ContinueFirstRunOrganizationAsync()
    {
        if (!CanContinueFirstRunOrganization())
        {
            return;
        }

        // The notice is closed before the scan starts, so it does not stay open during the scan.
        IsFirstRunNoticeOpen = false;
        await ScanAsync(
            applyUserContentRules: true,
            deferConnectionFailure: false).ConfigureAwait(true);
    }

    private void DismissFirstRunOrganization()
    {
        // Dismissal is ignored while a scan is running. Otherwise it closes the notice and raises
        // FirstRunNoticeDismissed without scanning.
        if (IsFirstRunNoticeOpen && !IsBusy)
        {
            IsFirstRunNoticeOpen = false;
            FirstRunNoticeDismissed?.Invoke(this, EventArgs.Empty);
        }
    }
}
