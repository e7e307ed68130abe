/*
 * Wraps one proposed organization move for the review list, exposing its chosen destination,
 * selection flag and derived display text. The constructor fixes an initial destination: the one
 * passed in, or else the trash option for trash recommendations, or else the built-in option
 * matching the proposed folder. Later edits are compared against that baseline to report
 * modification and to describe conflicts. Each real change to selection or destination raises the
 * dependent property notifications and then calls the owner's change callback. Destination changes
 * also report the old and new values. Conflict context and sender reputation are set from outside
 * and combined here into notes and badges.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Imap;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class OrganizationCandidateViewModel : ObservableObject
{
    /// <summary>
    /// Called after every real selection or destination change so the owner can recompute its
    /// totals.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Receives this item with the previous and new destination, and is called only after the
    /// notifications and the general change callback have run.
    /// </summary>
    private readonly Action<OrganizationCandidateViewModel, ProFolderOption, ProFolderOption> _destinationChanged;
    /// <summary>
    /// Baseline for IsModified and for conflict descriptions; it is assigned only in the
    /// constructor.
    /// </summary>
    private readonly ProFolderOption _initialDestination;
    private ProFolderOption _selectedDestination;
    private bool _isLikelyDuplicate;
    private bool _changedSinceLastRun;
    private string? _classificationExplanation;
    /// <summary>
    /// Candidates start selected, so IsModified stays false until the user deselects or retargets
    /// one.
    /// </summary>
    private bool _isSelected = true;
    private OrganizationSenderReputation _senderReputation = OrganizationSenderReputation.None;
    private OrganizationDestinationConflictContext _destinationConflictContext = OrganizationDestinationConflictContext.None;

    public OrganizationCandidateViewModel(
        OrganizationCandidate candidate,
        ObservableCollection<ProFolderOption> destinationOptions,
        Action changed,
        Action<OrganizationCandidateViewModel, ProFolderOption, ProFolderOption> destinationChanged,
        ProFolderOption? initialDestination = null,
        bool wasSenderMemoryApplied = false,
        string? sourceAccountEmail = null,
        string? sourceAccountId = null)
    {
        Candidate = candidate ?? throw new ArgumentNullException(nameof(candidate));
        DestinationOptions = destinationOptions ?? throw new ArgumentNullException(nameof(destinationOptions));
        _changed = changed ?? throw new ArgumentNullException(nameof(changed));
        _destinationChanged = destinationChanged ?? throw new ArgumentNullException(nameof(destinationChanged));
        // The fallback uses First, so it throws InvalidOperationException when a trash
        // recommendation has no trash option, or when no non-trash option's Value equals
        // ProposedFolder.
        _selectedDestination = initialDestination ??
            (candidate.IsTrashRecommendation
                ? DestinationOptions.First(option => option.IsTrash)
                : DestinationOptions.First(option => option.Value == candidate.ProposedFolder && !option.IsTrash));
        // An explicit initialDestination that is not in the collection is rejected, so the
        // selection always starts as one of the listed options.
        if (!DestinationOptions.Contains(_selectedDestination)) throw new ArgumentException("The initial destination must belong to the candidate destination collection.", nameof(initialDestination));
        _initialDestination = _selectedDestination;
        WasSenderMemoryApplied = wasSenderMemoryApplied;
        // Blank input becomes an empty string, so SourceAccountDisplay falls back to the account
        // id.
        SourceAccountEmail = string.IsNullOrWhiteSpace(sourceAccountEmail) ? string.Empty : sourceAccountEmail.Trim();
        // Without a supplied id, the candidate's own AccountId is used.
        SourceAccountId = string.IsNullOrWhiteSpace(sourceAccountId) ? candidate.AccountId : sourceAccountId.Trim();
    }

    public OrganizationCandidate Candidate { get; }

    public ObservableCollection<ProFolderOption> DestinationOptions { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // When SetProperty reports no change, no dependent notifications or callbacks fire.
            if (!SetProperty(ref _isSelected, value)) return;
            OnPropertyChanged(nameof(IsModified));
            // The conflict note depends on IsSelected, so it must be re-raised here as well.
            RaiseDestinationConflictChanged();
            _changed();
        }
    }

    public ProFolderOption SelectedDestination
    {
        get => _selectedDestination;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // The old value is captured before SetProperty overwrites the field, so the
            // destination callback can see both values.
            var previous = _selectedDestination;
            if (!SetProperty(ref _selectedDestination, value)) return;
            OnPropertyChanged(nameof(DestinationDisplayName));
            OnPropertyChanged(nameof(IsModified));
            RaiseDestinationConflictChanged();
            _changed();
            // Runs last, so listeners observe the new destination and its already raised
            // notifications.
            _destinationChanged(this, previous, value);
        }
    }

    public ProFolderOption InitialDestination => _initialDestination;
    public bool WasSenderMemoryApplied { get; }
    public string SourceAccountEmail { get; }
    public string SourceAccountId { get; }
    public string SourceAccountDisplay => string.IsNullOrWhiteSpace(SourceAccountEmail) ? SourceAccountId : SourceAccountEmail;
    public string SenderName => Candidate.CompanyLabel ?? Candidate.SenderName;
    public string SenderAddress => Candidate.SenderAddress;
    public string Subject => Candidate.Subject;
    public string DestinationDisplayName => SelectedDestination.DisplayName;
    /// <summary>
    /// Deselecting counts as a modification even when the destination is unchanged.
    /// </summary>
    public bool IsModified => !IsSelected || SelectedDestination != _initialDestination;
    /// <summary>
    /// The time is converted to the local zone and formatted with the current culture; a null
    /// ReceivedAt shows fallback text.
    /// </summary>
    public string ReceivedDisplay => Candidate.ReceivedAt?.LocalDateTime.ToString("MMM d, yyyy · h:mm tt") ?? "Date unavailable";
    /// <summary>
    /// Amount uses the invariant culture, so 12.5 always renders as "$12.50" with a dot; a missing
    /// amount or due date shows a dash.
    /// </summary>
    public string FactsDisplay => $"Amount: {(Candidate.Amount.HasValue ? "$" + Candidate.Amount.Value.ToString("0.00", CultureInfo.InvariantCulture) : "—")} · Due: {Candidate.DueDate ?? "—"} · AutoPay: {(Candidate.AutoPay ? "Yes" : "No")}";

    public bool IsLikelyDuplicate
    {
        get => _isLikelyDuplicate;
        set
        {
            if (!SetProperty(ref _isLikelyDuplicate, value)) return;
            OnPropertyChanged(nameof(DuplicateBadge));
            OnPropertyChanged(nameof(ReviewRiskAdvisory));
        }
    }
    public bool ChangedSinceLastRun
    {
        get => _changedSinceLastRun;
        set
        {
            if (!SetProperty(ref _changedSinceLastRun, value)) return;
            OnPropertyChanged(nameof(ChangedSinceLastRunBadge));
        }
    }
    /// <summary>
    /// Rebuilt on every read, with warnings in fixed order joined by single spaces; the result is
    /// an empty string when no condition applies.
    /// </summary>
    public string ReviewRiskAdvisory
    {
        get
        {
            var advisories = new List<string>();
            if (Candidate.DmarcFailed) advisories.Add("Sender authentication failed. Verify the sender independently before filing or acting on this message.");
            if (Candidate.IsMixedSender) advisories.Add("Sender identities differ. Check the actual sender address; the displayed name may be misleading.");
            if (Candidate.BodyInspectionFailed) advisories.Add("Message content could not be fully inspected. Open the original email before approving its destination.");
            if (IsLikelyDuplicate) advisories.Add("Possible duplicate based on sender and subject only. This does not prove the messages are identical.");
            if (WasSenderMemoryApplied) advisories.Add("A previously approved exact-sender preference suggested this folder. Confirm that this message has the same purpose.");
            return string.Join(" ", advisories);
        }
    }

    /// <summary>
    /// Computed once on first read and cached through ??=, using inputs that are all fixed at
    /// construction.
    /// </summary>
    public string ClassificationExplanation =>
        _classificationExplanation ??= OrganizationCounterfactualExplainer.Explain(
            Candidate, WasSenderMemoryApplied, InitialDestinationIsClassifierSuggestion);

    public bool HasClassificationExplanation => ClassificationExplanation.Length > 0;

    /// <summary>
    /// True only when the starting destination is what the classifier proposed: trash for trash
    /// recommendations, otherwise the built-in, non-trash option whose Value equals ProposedFolder.
    /// A custom folder or a different passed-in destination yields false.
    /// </summary>
    private bool InitialDestinationIsClassifierSuggestion =>
        Candidate.IsTrashRecommendation
            ? _initialDestination.IsTrash
            : !_initialDestination.IsTrash &&
              !_initialDestination.IsCustom &&
              _initialDestination.Value == Candidate.ProposedFolder;

    public bool IsUncertain =>
        OrganizationLowConfidencePolicy.IsUncertain(Candidate, WasSenderMemoryApplied);

    /// <summary>
    /// An empty string lets the view hide the badge.
    /// </summary>
    public string UncertainBadge => IsUncertain ? "Uncertain" : string.Empty;

    public string UncertainToolTip =>
        "The app was not sure where this email belongs, so it suggests Later. " +
        "Check the folder before approving. Nothing is changed automatically.";

    public OrganizationSenderReputation SenderReputation
    {
        get => _senderReputation;
        set
        {
            // A null assignment is stored as None, so the derived getters never dereference null.
            if (SetProperty(ref _senderReputation, value ?? OrganizationSenderReputation.None))
            {
                OnPropertyChanged(nameof(HasSenderReputation));
                OnPropertyChanged(nameof(SenderReputationLabel));
                OnPropertyChanged(nameof(SenderReputationDetail));
                OnPropertyChanged(nameof(ShowSenderReputationBadge));
            }
        }
    }

    public bool HasSenderReputation => _senderReputation.HasIndicator;
    public string SenderReputationLabel => _senderReputation.Label;
    public string SenderReputationDetail => _senderReputation.Detail;

    public OrganizationDestinationConflictContext DestinationConflictContext
    {
        get => _destinationConflictContext;
        set
        {
            // A null context is stored as None, and only a real change re-raises the
            // conflict-dependent properties.
            if (SetProperty(ref _destinationConflictContext,
                    value ?? OrganizationDestinationConflictContext.None))
                RaiseDestinationConflictChanged();
        }
    }

    /// <summary>
    /// Recomputed on each read from the context, the selection flag, and the string identities of
    /// the current and initial destinations.
    /// </summary>
    public string DestinationConflictNote =>
        OrganizationDestinationConflictPolicy.Describe(
            _destinationConflictContext,
            IsSelected,
            DestinationIdentity(SelectedDestination),
            DestinationIdentity(_initialDestination));

    public bool HasDestinationConflict => DestinationConflictNote.Length > 0;

    /// <summary>
    /// While a conflict note is shown, a PreviouslyFiled reputation badge is hidden; other
    /// reputation kinds still show.
    /// </summary>
    public bool ShowSenderReputationBadge =>
        HasSenderReputation && (!HasDestinationConflict ||
            SenderReputation.Kind != OrganizationSenderReputationKind.PreviouslyFiled);

    /// <summary>
    /// Builds a comparable key. Trash gives "trash", and a built-in option whose Value is the
    /// ProFolder member X gives "system:X". Custom options, and any non-custom option whose Value
    /// is not a ProFolder, are keyed by display name, e.g. "custom:Receipts".
    /// </summary>
    internal static string DestinationIdentity(ProFolderOption option) =>
        option.IsTrash
            ? "trash"
            : !option.IsCustom && option.Value is ProFolder value
                ? $"system:{value}"
                : $"custom:{option.DisplayName}";

    /// <summary>
    /// Selection, destination and context all feed the note, so each of their setters calls this.
    /// </summary>
    private void RaiseDestinationConflictChanged()
    {
        OnPropertyChanged(nameof(DestinationConflictNote));
        OnPropertyChanged(nameof(HasDestinationConflict));
        OnPropertyChanged(nameof(ShowSenderReputationBadge));
    }
    public string DuplicateBadge => IsLikelyDuplicate ? "Possible duplicate" : string.Empty;
    public string ChangedSinceLastRunBadge => ChangedSinceLastRun ? "New/changed vs last run" : string.Empty;

    /// <summary>
    /// Joins the classification reason and each applicable review tag with " · ", dropping blank
    /// entries, so an item with no flags shows only its reason.
    /// </summary>
    public string ProtectionLabel => string.Join(" · ", new[]
    {
        Candidate.ClassificationReason,
        Candidate.WasContentRuleApplied ? $"USER_CONTENT_RULE: {Candidate.ContentRuleMatch}" : "",
        Candidate.WasContactProtected ? "PROTECTED_SENDER" : "",
        Candidate.IsMixedSender ? "MIXED_ADDRESS_REVIEW" : "",
        Candidate.DmarcFailed ? "DMARC_FAIL_REVIEW" : "",
        Candidate.BodyInspectionFailed ? "BODY_UNAVAILABLE_REVIEW" : "",
        Candidate.WasMemoryFill ? "MEMORY_FILL_REVIEW" : "",
        WasSenderMemoryApplied ? "APPROVED_EXACT_ADDRESS_INTENT" : ""
    }.Where(value => !string.IsNullOrWhiteSpace(value)));
}
