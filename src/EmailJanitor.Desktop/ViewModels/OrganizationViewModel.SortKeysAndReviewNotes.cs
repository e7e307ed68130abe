/*
 * Supplies column sort keys for several review grids, turns the review candidates into a trash
 * note and an uncertain-share note, and copies move-progress updates into bindable properties.
 * Each note is cached in a field by its Refresh method, and the public getters only read that
 * cache, so each refresh raises PropertyChanged for the getters that depend on it. The
 * uncertain-share refresh subscribes once to this object's own PropertyChanged, so a later
 * coverage-suffix change re-evaluates the note when the saved sender-rule folders have been
 * replaced. The two progress methods differ only in the text shown while recovering.
 */
using System.ComponentModel;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Maps a column name, matched case-insensitively, to a function that returns a comparable key
    /// for a row. Selected rows get 0 and so come first in ascending order. From joins name and
    /// address with a NUL character, so equal names fall back to the address: "Ann\0a@x" sorts
    /// before "Ann\0b@x". Missing dates become DateTimeOffset.MinValue and sort earliest ascending.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<OrganizationCandidateViewModel, IComparable>> OrganizationReviewSortKeys =
        new Dictionary<string, Func<OrganizationCandidateViewModel, IComparable>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Selected"] = c => c.IsSelected ? 0 : 1,
            ["From"] = c => $"{c.SenderName}\u0000{c.SenderAddress}",
            ["Subject"] = c => c.Subject,
            ["Date"] = c => c.Candidate.ReceivedAt ?? DateTimeOffset.MinValue,
            ["Destination"] = c => c.DestinationDisplayName,
            ["Confidence"] = c => c.ProtectionLabel,
            ["Account"] = c => c.SourceAccountDisplay,
            ["Folder"] = c => c.Candidate.FolderFullName
        };
    /// <summary>
    /// Content rules sort by their displayed pattern and destination text, not by the underlying
    /// rule data.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<OrganizationContentRuleViewModel, IComparable>> ContentRuleSortKeys =
        new Dictionary<string, Func<OrganizationContentRuleViewModel, IComparable>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Pattern"] = c => c.MatchDisplay,
            ["Destination"] = c => c.DestinationDisplay
        };
    /// <summary>
    /// Custom folders have a single key, so a lookup for any column other than Name finds no entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<ProFolderOption, IComparable>> CustomFolderSortKeys =
        new Dictionary<string, Func<ProFolderOption, IComparable>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Name"] = c => c.DisplayName
        };
    /// <summary>
    /// Uses the same conventions as the review keys: sender name then address, and a missing date
    /// sorts as MinValue.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<ScheduledMovedMessageAuditViewModel, IComparable>> MovedHistorySortKeys =
        new Dictionary<string, Func<ScheduledMovedMessageAuditViewModel, IComparable>>(StringComparer.OrdinalIgnoreCase)
        {
            ["From"] = c => $"{c.SenderName}\u0000{c.SenderAddress}",
            ["Subject"] = c => c.Subject,
            ["Destination"] = c => c.Destination,
            ["Date"] = c => c.ReceivedAt ?? DateTimeOffset.MinValue
        };
    /// <summary>
    /// Reads the cached evaluation, so the value changes only after RefreshReviewTrashNote replaces
    /// _reviewTrashNote.
    /// </summary>
    public bool HasReviewTrashNote => _reviewTrashNote.HasStandaloneNote;

    /// <summary>
    /// The review list's trash note.
    /// </summary>
    public string ReviewTrashNote => _reviewTrashNote.Note;
    /// <summary>
    /// Comes from the same cached evaluation as the note, so the two always match one another.
    /// </summary>
    public string ReviewTrashNoteLargeBatchSuffix => _reviewTrashNote.LargeBatchSuffix;
    /// <summary>
    /// The tip of the review list's Trash button.
    /// </summary>
    public string ReviewTrashNoteToolTip =>
        "Counts only checked emails; protected emails are not counted. " +
        "Trash is your mailbox's Trash folder: approving moves these emails there, " +
        "and E-Mail Janitor does not delete them. " +
        "Your mail provider may empty its Trash folder later. " +
        "Nothing is changed automatically.";
    /// <summary>
    /// Rebuilds the note from every row in Candidates and the current anomaly and high-volume
    /// results, so callers must update _reviewAnomaly and _reviewHighVolume first. The
    /// notifications are needed because bindings would otherwise keep showing the text from the
    /// replaced evaluation.
    /// </summary>
    private void RefreshReviewTrashNote()
    {
        _reviewTrashNote = OrganizationTrashNotePolicy.Evaluate(
            BuildTrashNoteItems(Candidates),
            BuildTrashNoteOverlap(_reviewAnomaly, _reviewHighVolume));
        OnPropertyChanged(nameof(HasReviewTrashNote));
        OnPropertyChanged(nameof(ReviewTrashNote));
        OnPropertyChanged(nameof(ReviewTrashNoteLargeBatchSuffix));
    }
    /// <summary>
    /// Projects each row lazily into the policy's input: whether the row is checked, whether the
    /// anomaly evaluator treats its candidate as protected, and whether its chosen destination is
    /// Trash.
    /// </summary>
    internal static IEnumerable<OrganizationTrashNoteItem> BuildTrashNoteItems(
        IEnumerable<OrganizationCandidateViewModel> rows) =>
        rows.Select(row => new OrganizationTrashNoteItem(
            row.IsSelected,
            OrganizationAnomalyEvaluator.IsProtected(row.Candidate),
            row.SelectedDestination.IsTrash));

    /// <summary>
    /// The first flag is true when any anomaly finding is an advertising spike. The second flag
    /// copies whether the large-batch result has its own note. The policy receives both flags
    /// together.
    /// </summary>
    internal static OrganizationTrashNoteOverlap BuildTrashNoteOverlap(
        OrganizationAnomalyResult firewall,
        OrganizationHighVolumeResult largeBatch) =>
        new(firewall.Findings.Any(finding =>
                finding.Kind == OrganizationAnomalyKind.AdvertisingSpike),
            largeBatch.HasNote);

    /// <summary>The review list's uncertain-share note is showing.</summary>
    public bool HasReviewUncertainShareNote =>
        _reviewUncertainShareNote.TextFor(OrganizationUncertainShareNoteHost.OwnLine).Length > 0;

    /// <summary>
    /// The review list's uncertain-share note body.
    /// </summary>
    public string ReviewUncertainShareNote =>
        _reviewUncertainShareNote.TextFor(OrganizationUncertainShareNoteHost.OwnLine);

    /// <summary>
    /// All three texts come from one evaluation, and TextFor returns text only for the host line
    /// the overlap selected. This lets the note appear on its own line or as a suffix of the
    /// saved-rules line or the set-by-you line.
    /// </summary>
    public string ReviewUncertainShareSavedRulesSuffix =>
        _reviewUncertainShareNote.TextFor(OrganizationUncertainShareNoteHost.SavedRulesLine);

    public string ReviewUncertainShareSetByYouSuffix =>
        _reviewUncertainShareNote.TextFor(OrganizationUncertainShareNoteHost.SetByYouLine);

    /// <summary>
    /// The tip of the review list's uncertain-share note.
    /// </summary>
    public string ReviewUncertainShareToolTip =>
        "The “Uncertain” mark stays on an email after you pick a folder for it. " +
        "Counts only checked emails; protected emails are not counted. " +
        "Nothing is changed automatically.";

    /// <summary>
    /// Re-evaluates the review list's uncertain-share note.
    /// </summary>
    private void RefreshReviewUncertainShareNote()
    {
        // The flag keeps the handler from being added twice. A duplicate subscription would
        // re-evaluate the note once per handler on each change.
        if (!_uncertainShareHooked)
        {
            _uncertainShareHooked = true;
            PropertyChanged += OnUncertainShareRulesChanged;
        }
        // Remembers which folders instance this evaluation used, so the handler can tell by
        // reference whether the collection has been replaced since then.
        _uncertainShareRulesSeen = _savedSenderRuleFolders;
        // The overlap reads HasReviewSenderMemorySummary and HasReviewSenderRuleCoverageNote as
        // they are now, so those notes must already be current when this runs.
        _reviewUncertainShareNote = OrganizationUncertainShareNotePolicy.Evaluate(
            BuildUncertainShareNoteItems(Candidates),
            BuildUncertainShareNoteOverlap(
                _reviewLowConfidence,
                _reviewAnomaly,
                HasReviewSenderMemorySummary,
                HasReviewSenderRuleCoverageNote));
        OnPropertyChanged(nameof(HasReviewUncertainShareNote));
        OnPropertyChanged(nameof(ReviewUncertainShareNote));
        OnPropertyChanged(nameof(ReviewUncertainShareSavedRulesSuffix));
        OnPropertyChanged(nameof(ReviewUncertainShareSetByYouSuffix));
    }
    /// <summary>
    /// Runs for every property change raised by this object, including the four raised by the
    /// refresh itself.
    /// </summary>
    private void OnUncertainShareRulesChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Acts only when the coverage suffix changes and the folders reference differs from the
        // one last seen. The refresh then records the new reference, so a repeated notification
        // with the same folders does nothing and cannot cause a refresh loop.
        if (e.PropertyName == nameof(ReviewSenderRuleCoverageSuffix) &&
            !ReferenceEquals(_uncertainShareRulesSeen, _savedSenderRuleFolders))
        {
            RefreshReviewUncertainShareNote();
        }
    }

    /// <summary>
    /// Adds the row's uncertain mark and its modified state to the checked and protected flags that
    /// the trash note also uses.
    /// </summary>
    internal static IEnumerable<OrganizationUncertainShareNoteItem> BuildUncertainShareNoteItems(
            IEnumerable<OrganizationCandidateViewModel> rows) =>
        rows.Select(row => new OrganizationUncertainShareNoteItem(
            row.IsSelected,
            OrganizationAnomalyEvaluator.IsProtected(row.Candidate),
            row.IsUncertain,
            row.IsModified));

    /// <summary>
    /// Chooses the host line by priority: saved-rules line first, then set-by-you line, otherwise
    /// the note's own line. If both lines are showing, SavedRulesLine wins.
    /// </summary>
    internal static OrganizationUncertainShareNoteOverlap BuildUncertainShareNoteOverlap(
        OrganizationLowConfidenceBatch card,
        OrganizationAnomalyResult firewall,
        bool savedRulesLineShowing,
        bool setByYouLineShowing) =>
        new(card.HasAdvisory,
            firewall.Findings.Any(finding => finding.Kind == OrganizationAnomalyKind.LowConfidence),
            savedRulesLineShowing
                ? OrganizationUncertainShareNoteHost.SavedRulesLine
                : setByYouLineShowing
                    ? OrganizationUncertainShareNoteHost.SetByYouLine
                    : OrganizationUncertainShareNoteHost.OwnLine);

    /// <summary>
    /// Copies one progress snapshot into the bound properties. Null sender, subject and destination
    /// values become empty strings, and the Recovering state shows fixed text in place of the
    /// stage.
    /// </summary>
    private void ApplyAuthorizedMoveProgress(OrganizationMoveProgress update)
    {
        MoveProgress = update.EffectiveVerified;
        MoveProcessed = update.EffectiveProcessed;
        IsMoveVerificationPhase = update.State == OrganizationMoveProgressState.Verifying;
        MoveTotal = update.Total;
        MoveFailedOrSkipped = update.FailedOrSkipped;
        CurrentMoveItem = update.CurrentItem;
        CurrentMoveStatus = update.State == OrganizationMoveProgressState.Recovering
            ? "Continuing authorized moves automatically"
            : update.Stage;
        CurrentMoveSender = update.CurrentSender ?? string.Empty;
        CurrentMoveSubject = update.CurrentSubject ?? string.Empty;
        CurrentMoveDestination = update.CurrentDestination ?? string.Empty;
        CurrentMoveFailed = update.State == OrganizationMoveProgressState.Failed;
        // During verification, completed means verified plus failed or skipped; otherwise it means
        // processed plus failed or skipped. For example, verifying with 40 verified and 2 failed
        // gives 42 of Total.
        OperationCompleted = update.State == OrganizationMoveProgressState.Verifying
            ? update.EffectiveVerified + update.FailedOrSkipped
            : update.EffectiveProcessed + update.FailedOrSkipped;
        OperationTotal = update.Total;
        ProgressStage = CurrentMoveStatus;
    }
    /// <summary>
    /// Performs the same mapping as ApplyAuthorizedMoveProgress, with shorter text for the
    /// Recovering state, and sets ProgressStage from the same status value.
    /// </summary>
    private void ApplyMoveProgress(OrganizationMoveProgress update)
    {
        MoveProgress = update.EffectiveVerified;
        MoveProcessed = update.EffectiveProcessed;
        IsMoveVerificationPhase = update.State == OrganizationMoveProgressState.Verifying;
        MoveTotal = update.Total;
        MoveFailedOrSkipped = update.FailedOrSkipped;
        CurrentMoveItem = update.CurrentItem;
        var status = update.State == OrganizationMoveProgressState.Recovering
            ? "Continuing automatically" : update.Stage;
        CurrentMoveStatus = status;
        CurrentMoveSender = update.CurrentSender ?? string.Empty;
        CurrentMoveSubject = update.CurrentSubject ?? string.Empty;
        CurrentMoveDestination = update.CurrentDestination ?? string.Empty;
        CurrentMoveFailed = update.State == OrganizationMoveProgressState.Failed;
        OperationCompleted = update.State == OrganizationMoveProgressState.Verifying
            ? update.EffectiveVerified + update.FailedOrSkipped
            : update.EffectiveProcessed + update.FailedOrSkipped;
        OperationTotal = update.Total;
        ProgressStage = status;
    }
    /// <summary>
    /// Holds counts from a scheduled authorized move, plus whether authorized recovery is still
    /// required.
    /// </summary>
    private sealed record ScheduledAuthorizedMoveOutcome(
        int Requested,
        int Moved,
        int Skipped,
        bool AuthorizedRecoveryRequired)
    {
        /// <summary>
        /// Shared zero outcome: nothing requested, moved or skipped, and no recovery required.
        /// </summary>
        public static ScheduledAuthorizedMoveOutcome None { get; } = new(0, 0, 0, false);
    }
    /// <summary>
    /// Pairs the folder's full name with the name shown to the user.
    /// </summary>
    private sealed record OrganizationUndoRestoreTarget(
        string FolderFullName,
        string DisplayName);
    /// <summary>
    /// Record equality compares all five values, so undo entries share a group only when they have
    /// the same account, source folder, UID validity and restore target. IMAP UIDs are meaningful
    /// only within a single UIDVALIDITY value.
    /// </summary>
    private sealed record OrganizationUndoGroupKey(
        string AccountId,
        string SourceFolderFullName,
        uint SourceUidValidity,
        string RestoreFolderFullName,
        string RestoreDisplayName);
}
