/*
 * Keeps the review screen's advisory lines and per-row indicators in step with the current
 * Candidates rows. Each synchronous Refresh method turns the rows into small item records, passes
 * them to a policy's Evaluate, stores the result in a field and raises PropertyChanged for the
 * bound properties that read that field. Three async void refreshers load saved sender memory once
 * per distinct account. Each uses its own generation counter so that only its newest call writes
 * results. One of them publishes _savedSenderRuleFolders, which the sender-memory summary and the
 * manual-override line then read. The destination-mix advisory reads the stored _reviewAnomaly and
 * _reviewLowConfidence, so it reflects whatever those fields held when it ran.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Imap;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Re-queries CanExecute on every listed command so bound buttons enable or disable after
    /// review, run, undo, folder or schedule state changes. A command missing from this list keeps
    /// its previous enabled state unless something else notifies it.
    /// </summary>
    private void RefreshCommands()
    {
        OpenFolderEmptyCommand.NotifyCanExecuteChanged();
        ScanCommand.NotifyCanExecuteChanged();
        ContinueFirstRunOrganizationCommand.NotifyCanExecuteChanged();
        DismissFirstRunOrganizationCommand.NotifyCanExecuteChanged();
        CancelOperationCommand.NotifyCanExecuteChanged();
        RequestOrganizeCommand.NotifyCanExecuteChanged();
        ConfirmOrganizeCommand.NotifyCanExecuteChanged();
        CancelConfirmationCommand.NotifyCanExecuteChanged();
        RememberSenderDestinationCommand.NotifyCanExecuteChanged();
        KeepSenderCorrectionOneTimeCommand.NotifyCanExecuteChanged();
        CancelSenderMemoryPromptCommand.NotifyCanExecuteChanged();
        CancelReviewCommand.NotifyCanExecuteChanged();
        ConfirmCancelReviewCommand.NotifyCanExecuteChanged();
        KeepReviewCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        ClearSelectionCommand.NotifyCanExecuteChanged();
        SelectReviewDestinationFilterCommand.NotifyCanExecuteChanged();
        SelectReviewAccountFilterCommand.NotifyCanExecuteChanged();
        RunAnotherScanCommand.NotifyCanExecuteChanged();
        BackToCompletionSummaryCommand.NotifyCanExecuteChanged();
        SelectAllRunMessagesCommand.NotifyCanExecuteChanged();
        ClearRunMessageSelectionCommand.NotifyCanExecuteChanged();
        RequestRefileCommand.NotifyCanExecuteChanged();
        ConfirmRefileCommand.NotifyCanExecuteChanged();
        CancelRefileConfirmationCommand.NotifyCanExecuteChanged();
        RequestUndoSelectedCommand.NotifyCanExecuteChanged();
        RequestUndoLastRunCommand.NotifyCanExecuteChanged();
        ConfirmUndoCommand.NotifyCanExecuteChanged();
        CancelUndoConfirmationCommand.NotifyCanExecuteChanged();
        AddCustomFolderCommand.NotifyCanExecuteChanged();
        AddContentRuleCommand.NotifyCanExecuteChanged();
        RemoveContentRuleCommand.NotifyCanExecuteChanged();
        RequestRemoveCustomFolderCommand.NotifyCanExecuteChanged();
        ConfirmRemoveCustomFolderCommand.NotifyCanExecuteChanged();
        CancelRemoveCustomFolderCommand.NotifyCanExecuteChanged();
        SaveDailyCutoffCommand.NotifyCanExecuteChanged();
        SaveDailyScheduleCommand.NotifyCanExecuteChanged();
        ToggleScheduledMovedAuditCommand.NotifyCanExecuteChanged();
        RefreshMailboxCommand.NotifyCanExecuteChanged();
        OpenMailboxFolderCommand.NotifyCanExecuteChanged();
        LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
        ClearReviewSortCommand.NotifyCanExecuteChanged();
        ToggleDuplicatesOnlyCommand.NotifyCanExecuteChanged();
        ToggleChangedSinceLastRunCommand.NotifyCanExecuteChanged();
        ExportVisibleReviewCommand.NotifyCanExecuteChanged();
        SaveReviewPresetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs as async void, so the catch below must absorb every failure; an escaping exception
    /// would not reach any caller.
    /// </summary>
    private async void RefreshDestinationConflictIndicators()
    {
        // The counter is bumped before the empty check. A call on an empty list still invalidates
        // an older call that is still awaiting, so stale conflict contexts are never written
        // afterwards.
        var generation = ++_destinationConflictGeneration;
        // The rows are copied because Candidates can change during the awaits below. The loops
        // work on the rows that existed when the call started.
        var rows = Candidates.ToArray();
        if (rows.Length == 0)
        {
            return;
        }

        try
        {
            // Sender memory is loaded once per distinct, non-blank account id using ordinal
            // comparison. Ten rows from two accounts cost two loads, not ten.
            var memoryByAccount = new Dictionary<string, IReadOnlyCollection<OrganizationSenderMemory>>(StringComparer.Ordinal);
            foreach (var accountId in rows
                         .Select(row => row.SourceAccountId)
                         .Where(id => !string.IsNullOrWhiteSpace(id))
                         .Distinct(StringComparer.Ordinal))
            {
                var memory = await LoadSenderMemorySafelyAsync(accountId, CancellationToken.None);
                memoryByAccount[accountId] = memory.Values.ToArray();
            }

            // If another refresh started while this one awaited, it drops its results so they
            // cannot overwrite the newer call's contexts.
            if (generation != _destinationConflictGeneration)
            {
                return;
            }

            foreach (var row in rows)
            {
                // For an account with no loaded entry, saved stays null and BuildContext receives
                // null memory for that row.
                memoryByAccount.TryGetValue(row.SourceAccountId, out var saved);
                // The row's destination options are reduced to identity strings, the same form
                // used for saved-rule comparisons elsewhere in this class.
                var destinations = row.DestinationOptions.Select(OrganizationCandidateViewModel.DestinationIdentity).ToArray();
                row.DestinationConflictContext = OrganizationDestinationConflictPolicy.BuildContext(
                    row.Candidate,
                    row.SourceAccountId,
                    saved,
                    destinations);
            }
        }
        catch
        {
            // Indicators are advisory; never let a memory read disturb the open review.
        }
    }

    /// <summary>
    /// These three read the cached mix result. Bindings only see a change when
    /// RefreshReviewDestinationMix replaces the result and raises the notifications below.
    /// </summary>
    public bool HasReviewDestinationMixAdvisory => _reviewDestinationMix.HasAdvisory;
    public string ReviewDestinationMixTitle => _reviewDestinationMix.Title;
    public string ReviewDestinationMixAdvisory => _reviewDestinationMix.Advisory;

    private void RefreshReviewDestinationMix()
    {
        // An empty Candidates list yields Silent without calling the policy at all.
        _reviewDestinationMix = Candidates.Count == 0
            ? OrganizationDestinationMixResult.Silent
            : OrganizationDestinationMixPolicy.Evaluate(BuildDestinationMixItems(Candidates), BuildDestinationMixOverlap(_reviewAnomaly, _reviewLowConfidence));
        OnPropertyChanged(nameof(HasReviewDestinationMixAdvisory));
        OnPropertyChanged(nameof(ReviewDestinationMixTitle));
        OnPropertyChanged(nameof(ReviewDestinationMixAdvisory));
    }

    /// <summary>
    /// Builds one item per row from its currently selected destination. The spam flag is true only
    /// for a non-trash, non-custom destination whose Value is ProFolder.Spam, so a custom folder
    /// never counts as spam even if its Value matches.
    /// </summary>
    internal static IEnumerable<OrganizationDestinationMixItem> BuildDestinationMixItems(IEnumerable<OrganizationCandidateViewModel> rows)
        => rows.Select(row => new OrganizationDestinationMixItem(
            OrganizationCandidateViewModel.DestinationIdentity(row.SelectedDestination),
            row.SelectedDestination.DisplayName,
            row.SelectedDestination.IsTrash,
            !row.SelectedDestination.IsTrash
            && !row.SelectedDestination.IsCustom
            && row.SelectedDestination.Value == ProFolder.Spam,
            row.IsSelected,
            OrganizationAnomalyEvaluator.IsProtected(row.Candidate)));

    /// <summary>
    /// The first flag is set when the firewall reports LargeVolume or LowConfidence. The second is
    /// set when the low-confidence batch has an advisory or the firewall reports LowConfidence.
    /// Example: a firewall with only a LargeVolume finding and a silent batch gives (true, false).
    /// </summary>
    internal static OrganizationDestinationMixOverlap BuildDestinationMixOverlap(OrganizationAnomalyResult firewall, OrganizationLowConfidenceBatch lowConfidence)
        => new(
            firewall.Findings.Any(finding => finding.Kind is OrganizationAnomalyKind.LargeVolume or OrganizationAnomalyKind.LowConfidence),
            lowConfidence.HasAdvisory || firewall.Findings.Any(finding => finding.Kind == OrganizationAnomalyKind.LowConfidence));

    public bool HasReviewHighVolumeNote => _reviewHighVolume.HasNote;
    public string ReviewHighVolumeNote => _reviewHighVolume.Note;

    /// <summary>
    /// Unlike the mix and low-confidence refreshers, this one always calls the policy, even with
    /// zero candidates.
    /// </summary>
    private void RefreshReviewHighVolume()
    {
        _reviewHighVolume = OrganizationHighVolumePolicy.Evaluate(
            BuildHighVolumeItems(Candidates),
            FirewallReportsLargeVolume(_reviewAnomaly));
        OnPropertyChanged(nameof(HasReviewHighVolumeNote));
        OnPropertyChanged(nameof(ReviewHighVolumeNote));
    }

    internal static bool FirewallReportsLargeVolume(OrganizationAnomalyResult firewall)
        => firewall.Findings.Any(finding => finding.Kind == OrganizationAnomalyKind.LargeVolume);

    /// <summary>
    /// The third flag is true when the destination is not trash and the row's current folder name
    /// equals the destination's display name after trimming, ignoring case. " Receipts" matches
    /// "receipts". A null folder name never matches.
    /// </summary>
    internal static IEnumerable<OrganizationHighVolumeItem> BuildHighVolumeItems(IEnumerable<OrganizationCandidateViewModel> rows)
        => rows.Select(row => new OrganizationHighVolumeItem(
            row.IsSelected,
            OrganizationAnomalyEvaluator.IsProtected(row.Candidate),
            !row.SelectedDestination.IsTrash
            && string.Equals(row.Candidate.FolderFullName?.Trim(), row.SelectedDestination.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase)));

    public bool HasReviewLowConfidenceAdvisory => _reviewLowConfidence.HasAdvisory;
    public string ReviewLowConfidenceTitle => _reviewLowConfidence.Title;
    public string ReviewLowConfidenceAdvisory => _reviewLowConfidence.Advisory;

    private void RefreshReviewLowConfidence()
    {
        // This flag is computed even when Candidates is empty, although in that case the policy is
        // skipped and the value goes unused.
        var firewallReportsLowConfidence = _reviewAnomaly.Findings.Any(finding => finding.Kind == OrganizationAnomalyKind.LowConfidence);
        // Each row contributes whether it is uncertain, checked, protected and modified.
        _reviewLowConfidence = Candidates.Count == 0
            ? OrganizationLowConfidenceBatch.Silent
            : OrganizationLowConfidencePolicy.Evaluate(
                Candidates.Select(row => new OrganizationLowConfidenceItem(
                    row.IsUncertain,
                    row.IsSelected,
                    OrganizationAnomalyEvaluator.IsProtected(row.Candidate),
                    row.IsModified)),
                firewallReportsLowConfidence);
        OnPropertyChanged(nameof(HasReviewLowConfidenceAdvisory));
        OnPropertyChanged(nameof(ReviewLowConfidenceTitle));
        OnPropertyChanged(nameof(ReviewLowConfidenceAdvisory));
    }

    public bool HasReviewManualOverride => _reviewManualOverride.HasLine;
    public string ReviewManualOverride => _reviewManualOverride.Line;

    public string ReviewManualOverrideToolTip =>
        "These emails are part of the “folder changed” number in Your plan. They had the folder you saved with “Yes, from now on” for that sender, and you picked a different one. " +
        "Protected emails are not counted. Nothing is changed automatically.";

    /// <summary>
    /// Subscribes to this object's own PropertyChanged only once, guarded by the flag. It records
    /// which rules dictionary instance it evaluated so the handler can tell later whether a new one
    /// has been published.
    /// </summary>
    private void RefreshReviewManualOverride()
    {
        if (!_manualOverrideHooked)
        {
            _manualOverrideHooked = true;
            PropertyChanged += OnManualOverrideRulesChanged;
        }

        // The dictionary is captured in a local so the lookup lambda reads the same instance that
        // was stored in _manualOverrideRulesSeen.
        var rules = _savedSenderRuleFolders;
        _manualOverrideRulesSeen = rules;
        _reviewManualOverride = OrganizationManualOverridePolicy.Evaluate(
            BuildManualOverrideItems(
                Candidates,
                row => rules.TryGetValue(row, out var saved) ? saved : null));
        OnPropertyChanged(nameof(HasReviewManualOverride));
        OnPropertyChanged(nameof(ReviewManualOverride));
    }

    /// <summary>
    /// Fires on the ReviewSenderMemorySummary notification, which RefreshReviewSenderMemorySummary
    /// raises after a new rules dictionary is stored. It re-evaluates only when the dictionary
    /// reference differs from the last one seen; the check compares instances, not contents.
    /// </summary>
    private void OnManualOverrideRulesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReviewSenderMemorySummary) && !ReferenceEquals(_manualOverrideRulesSeen, _savedSenderRuleFolders))
        {
            RefreshReviewManualOverride();
        }
    }

    internal static IEnumerable<OrganizationManualOverrideItem> BuildManualOverrideItems(
        IEnumerable<OrganizationCandidateViewModel> rows,
        Func<OrganizationCandidateViewModel, string?> savedRuleIdentity)
    {
        // The rows are materialized because they are enumerated twice, once by Zip and once inside
        // BuildSenderMemorySummaryItems. An input that is already a read-only list is used as is.
        IReadOnlyList<OrganizationCandidateViewModel> materialized = rows as IReadOnlyList<OrganizationCandidateViewModel> ?? rows.ToArray();
        // Zip pairs each row with the summary item built from that same row. Both sequences come
        // from one list, so their lengths match. Only StartedFromSavedSenderRule is taken from the
        // summary item.
        return materialized.Zip(
            BuildSenderMemorySummaryItems(materialized, savedRuleIdentity),
            (row, rule) => new OrganizationManualOverrideItem(
                row.IsSelected,
                OrganizationAnomalyEvaluator.IsProtected(row.Candidate),
                row.SelectedDestination != row.InitialDestination,
                rule.StartedFromSavedSenderRule));
    }

    public bool HasReviewPlanCoverage => _reviewPlanCoverage.HasSummary;
    public string ReviewPlanCoverageSummary => _reviewPlanCoverage.Summary;

    /// <summary>
    /// Always evaluates, including on an empty list. The policy decides whether a summary exists.
    /// </summary>
    private void RefreshReviewPlanCoverage()
    {
        _reviewPlanCoverage = OrganizationPlanCoveragePolicy.Evaluate(BuildPlanCoverageItems(Candidates));
        OnPropertyChanged(nameof(HasReviewPlanCoverage));
        OnPropertyChanged(nameof(ReviewPlanCoverageSummary));
    }

    /// <summary>
    /// The third flag marks rows whose selected destination differs, by the != operator, from the
    /// destination the row started with.
    /// </summary>
    internal static IEnumerable<OrganizationPlanCoverageItem> BuildPlanCoverageItems(IEnumerable<OrganizationCandidateViewModel> rows)
        => rows.Select(row => new OrganizationPlanCoverageItem(
            OrganizationAnomalyEvaluator.IsProtected(row.Candidate),
            row.IsSelected,
            row.SelectedDestination != row.InitialDestination));

    public bool HasReviewProtectedNote => _reviewProtectedNote.HasNote;
    public string ReviewProtectedNote => _reviewProtectedNote.Note;

    public string ReviewProtectedNoteToolTip =>
        "Protected emails (for example from people you have emailed, flagged emails, or emails marked important) " +
        "are left out of the counts above. Approving moves every checked email, including protected ones. " +
        "Unchecked emails are not moved. Nothing is changed automatically.";

    /// <summary>
    /// Adds a leading space so the note can be appended to another line. It is empty when there is
    /// no note, so nothing stray is added.
    /// </summary>
    public string ReviewProtectedNoteSuffix => _reviewProtectedNote.HasNote ? " " + _reviewProtectedNote.Note : string.Empty;

    private void RefreshReviewProtectedNote()
    {
        _reviewProtectedNote = OrganizationProtectedNotePolicy.Evaluate(BuildProtectedNoteItems(Candidates));
        OnPropertyChanged(nameof(HasReviewProtectedNote));
        OnPropertyChanged(nameof(ReviewProtectedNote));
        OnPropertyChanged(nameof(ReviewProtectedNoteSuffix));
    }

    internal static IEnumerable<OrganizationProtectedNoteItem> BuildProtectedNoteItems(IEnumerable<OrganizationCandidateViewModel> rows)
        => rows.Select(row => new OrganizationProtectedNoteItem(
            row.IsSelected,
            OrganizationAnomalyEvaluator.IsProtected(row.Candidate)));

    /// <summary>
    /// The value lives in ReviewDetailsSessionPreference, not in this instance. The setter returns
    /// early on an unchanged value, so repeated binding writes raise no notification.
    /// </summary>
    public bool IsReviewMoreDetailsExpanded
    {
        get => ReviewDetailsSessionPreference.IsExpanded;
        set
        {
            if (ReviewDetailsSessionPreference.IsExpanded == value)
            {
                return;
            }

            ReviewDetailsSessionPreference.IsExpanded = value;
            OnPropertyChanged(nameof(IsReviewMoreDetailsExpanded));
        }
    }

    public bool HasReviewSenderMemorySummary => _reviewSenderMemorySummary.HasSummary;
    public string ReviewSenderMemorySummary => _reviewSenderMemorySummary.Summary;

    public string ReviewSenderMemorySummaryToolTip =>
        "Counts checked emails whose folder is the one you saved with “Yes, from now on” for that exact sender and kind of email, and that you have not changed. " +
        "Protected emails are not counted. Nothing is changed automatically.";

    /// <summary>
    /// Reads whatever dictionary _savedSenderRuleFolders holds right now. Before the async load
    /// completes, that is the previously published map.
    /// </summary>
    private void RefreshReviewSenderMemorySummary()
    {
        var rules = _savedSenderRuleFolders;
        _reviewSenderMemorySummary = OrganizationSenderMemorySummaryPolicy.Evaluate(
            BuildSenderMemorySummaryItems(
                Candidates,
                row => rules.TryGetValue(row, out var saved) ? saved : null));
        OnPropertyChanged(nameof(HasReviewSenderMemorySummary));
        OnPropertyChanged(nameof(ReviewSenderMemorySummary));
    }

    /// <summary>
    /// Differs from the other two async refreshers in two ways: there is no empty shortcut, and the
    /// generation check comes after the try/catch. The newest call therefore always publishes a
    /// map, which is empty if Candidates was empty or any read failed.
    /// </summary>
    private async void RefreshSenderMemorySummaryRules()
    {
        var generation = ++_senderMemorySummaryGeneration;
        var rows = Candidates.ToArray();
        // Keyed by row instance, so lookups succeed only for the same row objects that were
        // snapshotted here.
        var found = new Dictionary<OrganizationCandidateViewModel, string>(ReferenceEqualityComparer.Instance);
        try
        {
            var memoryByAccount = new Dictionary<string, IReadOnlyCollection<OrganizationSenderMemory>>(StringComparer.Ordinal);
            foreach (var accountId in rows
                         .Select(row => row.SourceAccountId)
                         .Where(id => !string.IsNullOrWhiteSpace(id))
                         .Distinct(StringComparer.Ordinal))
            {
                var memory = await LoadSenderMemorySafelyAsync(accountId, CancellationToken.None);
                memoryByAccount[accountId] = memory.Values.ToArray();
            }

            foreach (var row in rows)
            {
                memoryByAccount.TryGetValue(row.SourceAccountId, out var saved);
                var identity = SavedSenderRuleIdentity(row, saved);
                if (identity is not null)
                {
                    found[row] = identity;
                }
            }
        }
        catch
        {
            // Partial results are discarded so the summary never counts saved rules for some
            // accounts while others are missing.
            found.Clear();
        }

        if (generation != _senderMemorySummaryGeneration)
        {
            return;
        }

        _savedSenderRuleFolders = found;
        RefreshReviewSenderMemorySummary();
    }

    /// <summary>
    /// Returns the saved destination identity only when BuildContext classifies the row as
    /// SavedChoice. Any other kind yields null, meaning the row has no saved sender rule.
    /// </summary>
    internal static string? SavedSenderRuleIdentity(OrganizationCandidateViewModel row, IEnumerable<OrganizationSenderMemory> savedSenderMemory)
    {
        var destinations = row.DestinationOptions.Select(OrganizationCandidateViewModel.DestinationIdentity).ToArray();
        var context = OrganizationDestinationConflictPolicy.BuildContext(row.Candidate, row.SourceAccountId, savedSenderMemory, destinations);
        return context.Kind == OrganizationDestinationConflictKind.SavedChoice ? context.SavedDestinationIdentity : null;
    }

    internal static IEnumerable<OrganizationSenderMemorySummaryItem> BuildSenderMemorySummaryItems(
        IEnumerable<OrganizationCandidateViewModel> rows,
        Func<OrganizationCandidateViewModel, string?> savedRuleIdentity)
        => rows.Select(row =>
        {
            // A row started from a saved rule only if a rule exists, memory filled its destination
            // (either flag), and its initial destination matches the rule. Example: rule
            // "Receipts", memory-filled initial "Receipts", user picks "Shopping" gives started
            // true and ends false.
            var saved = savedRuleIdentity(row);
            var startedFromSavedSenderRule = saved is not null
                && (row.WasSenderMemoryApplied || row.Candidate.WasMemoryFill)
                && SameFolder(OrganizationCandidateViewModel.DestinationIdentity(row.InitialDestination), saved);
            // Here only the current selection matters, however it was reached. A row moved by hand
            // from "Inbox" to "receipts" under rule "Receipts" gives started false and ends true.
            var endsAtSender = saved is not null && SameFolder(OrganizationCandidateViewModel.DestinationIdentity(row.SelectedDestination), saved);
            return new OrganizationSenderMemorySummaryItem(
                row.IsSelected,
                OrganizationAnomalyEvaluator.IsProtected(row.Candidate),
                startedFromSavedSenderRule,
                endsAtSender);
        });

    /// <summary>
    /// Uses ordinal comparison that ignores case. Two nulls compare equal, but both callers require
    /// a non-null saved identity first.
    /// </summary>
    private static bool SameFolder(string? left, string? right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Follows the same snapshot, per-account load and generation pattern as the conflict
    /// refresher. It writes each row's SenderReputation, passing the known-company lookup as a
    /// delegate.
    /// </summary>
    private async void RefreshSenderReputationIndicators()
    {
        var generation = ++_senderReputationGeneration;
        var rows = Candidates.ToArray();
        if (rows.Length == 0)
        {
            return;
        }

        try
        {
            var memoryByAccount = new Dictionary<string, IReadOnlyCollection<OrganizationSenderMemory>>(StringComparer.Ordinal);
            // One scan per distinct account, not per row — a 100-row batch would otherwise scan the cache a hundred times.
            foreach (var accountId in rows
                         .Select(row => row.SourceAccountId)
                         .Where(id => !string.IsNullOrWhiteSpace(id))
                         .Distinct(StringComparer.Ordinal))
            {
                var memory = await LoadSenderMemorySafelyAsync(accountId, CancellationToken.None);
                memoryByAccount[accountId] = memory.Values.ToArray();
            }

            if (generation != _senderReputationGeneration)
            {
                return;
            }

            foreach (var row in rows)
            {
                // A row whose account has no loaded entry is evaluated with null saved memory.
                memoryByAccount.TryGetValue(row.SourceAccountId, out var saved);
                row.SenderReputation = OrganizationSenderReputationPolicy.Evaluate(
                    row.Candidate,
                    row.SourceAccountId,
                    saved,
                    KnownCompanySenderLookup.TryGetCompanyName);
            }
        }
        catch
        {
            // A missing memory cache or a failed read must never disturb a scan result that is already on screen.
        }
    }

    /// <summary>
    /// Visibility follows HasStandaloneNote. The suffix exposes the policy result's
    /// SavedRulesLineSuffix for use on another line instead of a standalone note.
    /// </summary>
    public bool HasReviewSenderRuleCoverageNote => _reviewSenderRuleCoverage.HasStandaloneNote;
    public string ReviewSenderRuleCoverageNote => _reviewSenderRuleCoverage.Note;
    public string ReviewSenderRuleCoverageSuffix => _reviewSenderRuleCoverage.SavedRulesLineSuffix;

    public string ReviewSenderRuleCoverageToolTip =>
        "Checked emails you moved yourself, during this review, to the folder you saved with “Yes, from now on” for that sender. " +
        "They are part of the “folder changed” number in Your plan. Protected emails are not counted. Nothing is changed automatically.";
}
