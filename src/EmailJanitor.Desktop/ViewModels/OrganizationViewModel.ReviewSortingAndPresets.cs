/*
 * Supplies the review grid's sorting, filtering, CSV export and saved presets, plus the
 * sender-rule coverage note. Commands created in InitializeReviewSortingCommands feed column
 * clicks, toggles and presets into shared state: _reviewSortState, the filter fields and
 * ReviewPresets. Most paths then save UI preferences and call RefreshReviewDestinationFilter to
 * rebuild the visible rows. Preferences are loaded once, and saving does nothing until that load
 * finishes or fails. Duplicate and changed-since-last-run flags come from a normalized
 * sender|subject key, compared within the account-filtered rows and against the last run's
 * messages.
 */
using System.IO;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.Sorting;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel
{
    /// <summary>
    /// Recomputes the coverage note from the current candidates and the saved sender-rule map. On
    /// its first call it also subscribes to this object's own PropertyChanged, so later
    /// ReviewSenderMemorySummary changes trigger a recompute. The map reference is stored in
    /// _senderRuleCoverageRulesSeen, and the handler compares by reference, so only a replaced
    /// dictionary counts as a change.
    /// </summary>
    private void RefreshReviewSenderRuleCoverage()
    {
        // The flag keeps the handler from being attached twice, which would run each recompute
        // twice per notification.
        if (!_senderRuleCoverageHooked)
        {
            _senderRuleCoverageHooked = true;
            PropertyChanged += OnSenderRuleCoverageRulesChanged;
        }

        // Held in a local so the lambda and the "seen" marker refer to one instance, not to
        // whatever the field holds when the lambda later runs.
        var rules = _savedSenderRuleFolders;
        _senderRuleCoverageRulesSeen = rules;

        _reviewSenderRuleCoverage = OrganizationSenderRuleCoveragePolicy.Evaluate(
            BuildSenderRuleCoverageItems(
                Candidates,
                row =>
                {
                    // Rows that are absent from the map get a null identity.
                    return rules.TryGetValue(row, out var folder) ? folder : null;
                }),
            HasReviewSenderMemorySummary);
        // Bindings re-read the note, its visibility flag and its suffix from the new evaluation.
        OnPropertyChanged(nameof(HasReviewSenderRuleCoverageNote));
        OnPropertyChanged(nameof(ReviewSenderRuleCoverageNote));
        OnPropertyChanged(nameof(ReviewSenderRuleCoverageSuffix));
    }

    private void OnSenderRuleCoverageRulesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The coverage summary must be current before a user can press Sort
        // or Run safety checks. Do not wait for a command callback to notice
        // that a review-scoped sender rule has changed.
        if (e.PropertyName != nameof(ReviewSenderMemorySummary)
            || ReferenceEquals(_senderRuleCoverageRulesSeen, _savedSenderRuleFolders))
        {
            // The refresh raises notifications under other property names, so those return here
            // instead of re-entering the refresh.
            return;
        }

        RefreshReviewSenderRuleCoverage();
    }

    /// <summary>
    /// Builds one coverage item per row by zipping the rows with the sender memory summary items
    /// built from the same rows. Selection and the destination change come from the row. Protection
    /// and the saved-rule flags come from the summary item. Zip stops at the shorter sequence, so
    /// both sides must stay one-to-one and in the same order. For example, a row whose
    /// SelectedDestination equals InitialDestination gets FolderDiffersFromSuggestion false.
    /// </summary>
    internal static IEnumerable<OrganizationSenderRuleCoverageItem> BuildSenderRuleCoverageItems(
        IEnumerable<OrganizationCandidateViewModel> rows,
        Func<OrganizationCandidateViewModel, string?> savedRuleIdentity)
    {
        // A single materialized list means both sides of the zip read the same rows, and a lazy
        // source is not enumerated twice.
        var materialized = rows as IReadOnlyList<OrganizationCandidateViewModel>
            ?? rows.ToArray();
        // This is the same per-row model the checklist renders. Pair it
        // positionally so the status cannot drift into a second policy for
        // assignment, ownership, or folder identity. Rows can share a display
        // path, so never look them up by path/name.
        return materialized
            .Zip(
                BuildSenderMemorySummaryItems(materialized, savedRuleIdentity),
                (row, rule) => new OrganizationSenderRuleCoverageItem(
                    IsSelected: row.IsSelected,
                    IsProtected: rule.IsProtected,
                    StartedFromSavedSenderRule: rule.StartedFromSavedSenderRule,
                    InSavedSenderRuleFolder: rule.InSavedSenderRuleFolder,
                    FolderDiffersFromSuggestion: row.SelectedDestination != row.InitialDestination));
    }

    public MultiColumnSortState ReviewSortState => _reviewSortState;

    public IReadOnlyList<SortColumnDefinition> ReviewSortColumnsList => ReviewSortColumns.OrganizationReview;

    public RelayCommand<string> SortReviewByColumnCommand { get; private set; }

    public RelayCommand ClearReviewSortCommand { get; private set; }

    public RelayCommand ToggleDuplicatesOnlyCommand { get; private set; }

    public RelayCommand ToggleChangedSinceLastRunCommand { get; private set; }

    public RelayCommand ToggleDenseReviewRowsCommand { get; private set; }

    public RelayCommand ExportVisibleReviewCommand { get; private set; }

    public RelayCommand SaveReviewPresetCommand { get; private set; }

    public RelayCommand<ReviewSortFilterPreset> ApplyReviewPresetCommand { get; private set; }

    public RelayCommand<OrganizationCandidateViewModel> RememberSenderFromRowCommand { get; private set; }

    public RelayCommand<OrganizationCandidateViewModel> FilterReviewBySenderCommand { get; private set; }

    public RelayCommand<string> SortContentRulesCommand { get; private set; }

    public RelayCommand<string> SortCustomFoldersCommand { get; private set; }

    public RelayCommand<string> SortMovedHistoryCommand { get; private set; }

    /// <summary>
    /// Takes either a column display name or a key, ignoring case; text that matches no column is
    /// passed on as the key. Setting it replaces the sort with one ascending column, saves
    /// preferences and refreshes the rows. Example: "date" matches the key "Date", so SetFromCombo
    /// receives "Date".
    /// </summary>
    public string? SelectedSortComboKey
    {
        get => _selectedSortComboKey;
        set
        {
            // Unchanged values and blank text stop here, so clearing the combo to null leaves the
            // current sort in place.
            if (!SetProperty(ref _selectedSortComboKey, value, nameof(SelectedSortComboKey))
                || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            var key = ReviewSortColumns.OrganizationReview
                .FirstOrDefault(column =>
                    string.Equals(column.DisplayName, value, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(column.Key, value, StringComparison.OrdinalIgnoreCase))?.Key
                ?? value;
            _reviewSortState.SetFromCombo(key, SortDirection.Ascending);
            PersistReviewSortPreferences();
            RefreshReviewDestinationFilter();
        }
    }

    /// <summary>
    /// Each toggle rebuilds the visible rows when it changes. ApplyReviewPreset writes the backing
    /// fields directly, so a single refresh covers all of a preset's fields.
    /// </summary>
    public bool ShowDuplicatesOnly
    {
        get => _showDuplicatesOnly;
        set
        {
            if (SetProperty(ref _showDuplicatesOnly, value, nameof(ShowDuplicatesOnly)))
            {
                RefreshReviewDestinationFilter();
            }
        }
    }

    public bool ShowChangedSinceLastRunOnly
    {
        get => _showChangedSinceLastRunOnly;
        set
        {
            if (SetProperty(ref _showChangedSinceLastRunOnly, value, nameof(ShowChangedSinceLastRunOnly)))
            {
                RefreshReviewDestinationFilter();
            }
        }
    }

    /// <summary>
    /// ReviewRowHeight is computed from this value, so it is notified by hand alongside the saved
    /// preference.
    /// </summary>
    public bool DenseReviewRows
    {
        get => _denseReviewRows;
        set
        {
            if (SetProperty(ref _denseReviewRows, value, nameof(DenseReviewRows)))
            {
                OnPropertyChanged(nameof(ReviewRowHeight));
                PersistUiPreferencesAsync();
            }
        }
    }

    public double ReviewRowHeight => DenseReviewRows ? 44 : 64;

    /// <summary>
    /// Null becomes empty. Each change re-evaluates SaveReviewPresetCommand, which needs a
    /// non-blank name to run.
    /// </summary>
    public string NewPresetName
    {
        get => _newPresetName;
        set
        {
            if (SetProperty(ref _newPresetName, value ?? string.Empty, nameof(NewPresetName)))
            {
                SaveReviewPresetCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Shared status line for export, preset save and apply, and preference-save errors. The setter
    /// does not notify HasReviewExportStatus, so every writer raises that itself.
    /// </summary>
    public string ReviewExportStatus
    {
        get => _reviewExportStatus;
        private set => SetProperty(ref _reviewExportStatus, value ?? string.Empty, nameof(ReviewExportStatus));
    }

    public bool HasReviewExportStatus => !string.IsNullOrWhiteSpace(ReviewExportStatus);

    /// <summary>
    /// Both counts scan all Candidates on every read, not only the visible rows. The flags they
    /// count are set in MarkReviewDuplicatesAndChanges.
    /// </summary>
    public int DuplicateReviewCount => Candidates.Count(candidate => candidate.IsLikelyDuplicate);

    public int ChangedSinceLastRunCount => Candidates.Count(candidate => candidate.ChangedSinceLastRun);

    public bool HasVisibleReviewRows => VisibleReviewCandidates.Count > 0;

    /// <summary>
    /// Text for an empty grid. It is a fixed message when there are no candidates, empty while any
    /// row is visible, and otherwise lists the active filters. Example: search text plus the
    /// duplicates toggle gives "No proposed emails match search, duplicates filter. …".
    /// </summary>
    public string ReviewEmptyFilterMessage
    {
        get
        {
            if (ReviewTotalCount == 0)
            {
                return "No proposed emails in this review.";
            }

            if (ReviewVisibleCount > 0)
            {
                return string.Empty;
            }

            var activeFilters = new List<string>();
            if (!string.IsNullOrWhiteSpace(ReviewSearchText))
            {
                activeFilters.Add("search");
            }

            if (!string.IsNullOrWhiteSpace(_selectedReviewDestinationFilter))
            {
                activeFilters.Add("folder tab");
            }

            if (!string.IsNullOrWhiteSpace(_selectedReviewAccountFilter))
            {
                activeFilters.Add("mailbox tab");
            }

            if (_showDuplicatesOnly)
            {
                activeFilters.Add("duplicates filter");
            }

            if (_showChangedSinceLastRunOnly)
            {
                activeFilters.Add("changed-since-last-run filter");
            }

            // Rows can be hidden while none of these five filters is set; the generic "your
            // filters" wording covers that case.
            var filterText = activeFilters.Count == 0 ? "your filters" : string.Join(", ", activeFilters);
            return "No proposed emails match " + filterText
                + ". Choose All accounts / All destinations, clear search, or turn off extra filters.";
        }
    }

    public string SortKeyboardHint =>
        "Sorting: click a column header for A→Z / newest-first toggle (▲/▼). Shift+click sets a secondary sort (△/▽). Or use Sort by…";

    /// <summary>
    /// Each SortGlyph_ property wraps a fixed column key. NotifyReviewSortHeadersChanged raises
    /// "SortGlyph_" plus the key for every review column, so the property names must match the
    /// column keys.
    /// </summary>
    public string GetReviewSortGlyph(string columnKey) => _reviewSortState.HeaderGlyph(columnKey);

    public string SortGlyph_Selected => GetReviewSortGlyph("Selected");

    public string SortGlyph_From => GetReviewSortGlyph("From");

    public string SortGlyph_Subject => GetReviewSortGlyph("Subject");

    public string SortGlyph_Date => GetReviewSortGlyph("Date");

    public string SortGlyph_Destination => GetReviewSortGlyph("Destination");

    public string SortGlyph_Confidence => GetReviewSortGlyph("Confidence");

    public string SortGlyph_Account => GetReviewSortGlyph("Account");

    public string SortGlyph_Folder => GetReviewSortGlyph("Folder");

    /// <summary>
    /// Creates every command in this part, links sort-state changes to header notifications, and
    /// starts loading preferences. The command properties stay null until this runs, which is why
    /// NotifyReviewSortHeadersChanged uses null-conditional calls.
    /// </summary>
    private void InitializeReviewSortingCommands()
    {
        // Clicks through this command are always primary. A secondary sort needs a direct call to
        // ApplyReviewSortClick with secondaryModifier true.
        SortReviewByColumnCommand = new RelayCommand<string>(
            key => ApplyReviewSortClick(key, false),
            _ => IsReview && !IsBusy);
        ClearReviewSortCommand = new RelayCommand(
            () =>
            {
                _reviewSortState.Clear();
                PersistReviewSortPreferences();
                RefreshReviewDestinationFilter();
            },
            () => IsReview && !IsBusy);
        // The toggles are enabled only while at least one candidate carries the matching flag.
        // NotifyReviewSortHeadersChanged re-evaluates them.
        ToggleDuplicatesOnlyCommand = new RelayCommand(
            () => ShowDuplicatesOnly = !ShowDuplicatesOnly,
            () => IsReview && !IsBusy && DuplicateReviewCount > 0);
        ToggleChangedSinceLastRunCommand = new RelayCommand(
            () => ShowChangedSinceLastRunOnly = !ShowChangedSinceLastRunOnly,
            () => IsReview && !IsBusy && ChangedSinceLastRunCount > 0);
        ToggleDenseReviewRowsCommand = new RelayCommand(
            () => DenseReviewRows = !DenseReviewRows,
            null);
        ExportVisibleReviewCommand = new RelayCommand(
            ExportVisibleReview,
            () => IsReview && VisibleReviewCandidates.Count > 0 && !IsBusy);
        SaveReviewPresetCommand = new RelayCommand(
            SaveReviewPreset,
            () => IsReview && !string.IsNullOrWhiteSpace(NewPresetName));
        ApplyReviewPresetCommand = new RelayCommand<ReviewSortFilterPreset>(
            ApplyReviewPreset,
            _ => IsReview && !IsBusy);
        RememberSenderFromRowCommand = new RelayCommand<OrganizationCandidateViewModel>(
            RememberSenderFromRow,
            CanRememberSenderFromRow);
        FilterReviewBySenderCommand = new RelayCommand<OrganizationCandidateViewModel>(
            FilterReviewBySender,
            candidate => IsReview && !IsBusy && candidate != null && !string.IsNullOrWhiteSpace(candidate.SenderAddress));
        // The three list sorts follow one pattern: ignore blank keys, apply a primary click to
        // that list's own sort state, reorder the bound collection and save preferences.
        SortContentRulesCommand = new RelayCommand<string>(
            key =>
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return;
                }

                _contentRulesSortState.ApplyClick(key, false);
                ApplyContentRulesSort();
                PersistUiPreferencesAsync();
            },
            null);
        SortCustomFoldersCommand = new RelayCommand<string>(
            key =>
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return;
                }

                _customFoldersSortState.ApplyClick(key, false);
                ApplyCustomFoldersSort();
                PersistUiPreferencesAsync();
            },
            null);
        SortMovedHistoryCommand = new RelayCommand<string>(
            key =>
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    return;
                }

                _movedHistorySortState.ApplyClick(key, false);
                ApplyMovedHistorySort();
                PersistUiPreferencesAsync();
            },
            null);
        // Every sort-state change, including those made by loading preferences and applying
        // presets, refreshes the header glyphs and command states.
        _reviewSortState.Changed += (_, _) => NotifyReviewSortHeadersChanged();
        // The returned task is not awaited. Until the load completes, PersistUiPreferencesAsync
        // returns without saving.
        LoadUiPreferencesAsync();
    }

    /// <summary>
    /// Entry point for header clicks; secondaryModifier is passed straight to the sort state. The
    /// combo text is synced by writing its field and raising the notification directly. Going
    /// through the SelectedSortComboKey setter would replace the clicked sort with a single
    /// ascending column.
    /// </summary>
    public void ApplyReviewSortClick(string columnKey, bool secondaryModifier = false)
    {
        // Outside review, or while busy, clicks are ignored, as the command's CanExecute also
        // requires.
        if (string.IsNullOrWhiteSpace(columnKey) || !IsReview || IsBusy)
        {
            return;
        }

        _reviewSortState.ApplyClick(columnKey, secondaryModifier);
        var column = ReviewSortColumns.OrganizationReview
            .FirstOrDefault(c => string.Equals(c.Key, columnKey, StringComparison.OrdinalIgnoreCase));
        // A key with no matching column still reaches ApplyClick but leaves the combo text
        // unchanged.
        if (column is not null)
        {
            _selectedSortComboKey = column.DisplayName;
            OnPropertyChanged(nameof(SelectedSortComboKey));
        }

        PersistReviewSortPreferences();
        RefreshReviewDestinationFilter();
    }

    private void NotifyReviewSortHeadersChanged()
    {
        OnPropertyChanged(nameof(ReviewSortState));
        foreach (var column in ReviewSortColumns.OrganizationReview)
        {
            OnPropertyChanged("SortGlyph_" + column.Key);
        }

        SortReviewByColumnCommand?.NotifyCanExecuteChanged();
        ExportVisibleReviewCommand?.NotifyCanExecuteChanged();
        ToggleDuplicatesOnlyCommand?.NotifyCanExecuteChanged();
        ToggleChangedSinceLastRunCommand?.NotifyCanExecuteChanged();
    }

    private void MarkReviewDuplicatesAndChanges(IReadOnlyList<OrganizationCandidateViewModel> accountFiltered)
    {
        var duplicateKeys = accountFiltered
            .GroupBy(
                candidate => NormalizeDuplicateKey(candidate.SenderAddress, candidate.Subject),
                StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lastRunKeys = BuildLastRunMessageKeys();
        foreach (var candidate in Candidates)
        {
            var key = NormalizeDuplicateKey(candidate.SenderAddress, candidate.Subject);
            candidate.IsLikelyDuplicate = duplicateKeys.Contains(key);
            candidate.ChangedSinceLastRun = lastRunKeys.Count > 0 && !lastRunKeys.Contains(key);
        }
    }

    /// <summary>
    /// Collects the normalized key of every message recorded under every destination of the last
    /// run. It is empty when no run messages exist.
    /// </summary>
    private HashSet<string> BuildLastRunMessageKeys()
    {
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var messages in _runDestinationMessages.Values)
        {
            foreach (var message in messages)
            {
                keys.Add(NormalizeDuplicateKey(message.SenderAddress, message.Subject));
            }
        }

        return keys;
    }

    /// <summary>
    /// The sender is trimmed, upper-cased and joined to the normalized subject with "|". Null or
    /// blank parts become empty, so messages with neither sender nor subject all share the key "|".
    /// </summary>
    private static string NormalizeDuplicateKey(string? sender, string? subject)
    {
        return (sender ?? string.Empty).Trim().ToUpperInvariant() + "|" + NormalizeSubjectForDuplicate(subject);
    }

    /// <summary>
    /// Strips any stack of leading Re:, Fw: and Fwd: prefixes, ignoring case, then upper-cases the
    /// rest. Example: " fwd: RE: Lunch " becomes "LUNCH". Each prefix ends in a colon, so every
    /// pass shortens the text and the loop ends.
    /// </summary>
    private static string NormalizeSubjectForDuplicate(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            return string.Empty;
        }

        var normalized = subject.Trim();
        while (normalized.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("Fw:", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase))
        {
            var colon = normalized.IndexOf(':');
            normalized = colon >= 0 ? normalized.Substring(colon + 1).Trim() : normalized;
        }

        return normalized.ToUpperInvariant();
    }

    private void ExportVisibleReview()
    {
        if (!IsReview || VisibleReviewCandidates.Count == 0)
        {
            return;
        }

        try
        {
            // The default file name carries the local time to the minute.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export visible review rows",
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"email-janitor-review-{DateTime.Now:yyyyMMdd-HHmm}.csv",
                AddExtension = true,
                DefaultExt = ".csv",
            };
            // Cancelling the dialog, or leaving an empty name, leaves the status unchanged.
            if (!dialog.ShowDialog().GetValueOrDefault() || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }

            // Built from VisibleReviewCandidates, so the current sort and filters decide which
            // rows appear and in what order. The sender is written as "Name <address>" when a
            // display name exists, otherwise as the bare address.
            var rows = VisibleReviewCandidates.Select(candidate => new ReviewCsvRow(
                string.IsNullOrWhiteSpace(candidate.SenderName)
                    ? candidate.SenderAddress
                    : candidate.SenderName + " <" + candidate.SenderAddress + ">",
                candidate.Subject,
                ReviewCsvExporter.FormatDate(candidate.Candidate.ReceivedAt),
                candidate.DestinationDisplayName,
                candidate.SourceAccountDisplay,
                candidate.Candidate.FolderFullName));
            // Waited on synchronously, so the status line below is set only after the write has
            // finished. Any exception, including one from the dialog, is shown as "Export failed".
            ReviewCsvExporter.ExportAsync(dialog.FileName, rows, CancellationToken.None).GetAwaiter().GetResult();
            // The count uses thousands separators, and only the file name is shown, not the full
            // path.
            ReviewExportStatus = $"Exported {VisibleReviewCandidates.Count:N0} visible rows to {Path.GetFileName(dialog.FileName)}.";
            OnPropertyChanged(nameof(HasReviewExportStatus));
        }
        catch (Exception ex)
        {
            ReviewExportStatus = "Export failed: " + ex.Message;
            OnPropertyChanged(nameof(HasReviewExportStatus));
        }
    }

    /// <summary>
    /// Saves the current sort, search, tab filters and toggles under the trimmed name. A preset
    /// with the same name, ignoring case, is replaced at its own position; otherwise the new one is
    /// appended. Example: saving "work" while "Work" exists replaces it, and the stored name
    /// becomes "work".
    /// </summary>
    private void SaveReviewPreset()
    {
        var name = NewPresetName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var existing = ReviewPresets
            .FirstOrDefault(preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase));
        var updated = new ReviewSortFilterPreset
        {
            Name = name,
            Sort = SortPreferenceState.From(_reviewSortState),
            SearchText = ReviewSearchText,
            DestinationFilter = _selectedReviewDestinationFilter,
            AccountFilter = _selectedReviewAccountFilter,
            DuplicatesOnly = ShowDuplicatesOnly,
            ChangedSinceLastRunOnly = ShowChangedSinceLastRunOnly,
        };
        if (existing != null)
        {
            ReviewPresets[ReviewPresets.IndexOf(existing)] = updated;
        }
        else
        {
            ReviewPresets.Add(updated);
        }

        // Clearing the name also disables the save command, through the NewPresetName setter.
        NewPresetName = string.Empty;
        ReviewExportStatus = "Saved sort+filter preset “" + name + "”.";
        OnPropertyChanged(nameof(HasReviewExportStatus));
        // Saved last, so that a failed save replaces the status above.
        PersistUiPreferencesAsync();
    }

    /// <summary>
    /// Restores the preset's sort, toggles and tab filters into fields, then sets the search text
    /// through its property. One save and one refresh follow; a null search text becomes empty.
    /// </summary>
    private void ApplyReviewPreset(ReviewSortFilterPreset? preset)
    {
        if (preset == null || !IsReview)
        {
            return;
        }

        preset.Sort.ApplyTo(_reviewSortState);
        _showDuplicatesOnly = preset.DuplicatesOnly;
        _showChangedSinceLastRunOnly = preset.ChangedSinceLastRunOnly;
        OnPropertyChanged(nameof(ShowDuplicatesOnly));
        OnPropertyChanged(nameof(ShowChangedSinceLastRunOnly));
        _selectedReviewDestinationFilter = preset.DestinationFilter;
        _selectedReviewAccountFilter = preset.AccountFilter;
        ReviewSearchText = preset.SearchText ?? string.Empty;
        PersistReviewSortPreferences();
        RefreshReviewDestinationFilter();
        ReviewExportStatus = "Applied preset “" + preset.Name + "”.";
        OnPropertyChanged(nameof(HasReviewExportStatus));
    }

    /// <summary>
    /// Remembering a sender needs a selected row, an Account, and a chosen destination other than
    /// trash, while the review is shown and not busy.
    /// </summary>
    private bool CanRememberSenderFromRow(OrganizationCandidateViewModel? candidate)
    {
        return IsReview
            && !IsBusy
            && candidate != null
            && candidate.IsSelected
            && Account is not null
            && !candidate.SelectedDestination.IsTrash;
    }

    /// <summary>
    /// Opens the sender memory prompt for this row. The candidate and destination are set before
    /// IsSenderMemoryPromptOpen, so anything reacting to the open flag already sees them. A null
    /// run message and a false continue flag mean closing the prompt starts no refile.
    /// </summary>
    private void RememberSenderFromRow(OrganizationCandidateViewModel? candidate)
    {
        // The extra null check lets the compiler treat candidate as non-null below.
        if (!CanRememberSenderFromRow(candidate) || candidate == null)
        {
            return;
        }

        _senderMemoryPromptCandidate = candidate;
        _senderMemoryPromptRunMessage = null;
        _senderMemoryPromptDestination = candidate.SelectedDestination;
        _continueRefileAfterSenderMemoryPrompt = false;
        IsSenderMemoryPromptOpen = true;
    }

    private void FilterReviewBySender(OrganizationCandidateViewModel? candidate)
    {
        if (candidate == null)
        {
            return;
        }

        // The sender filter works through the search box, so it combines with the other filters
        // and is cleared like any search.
        ReviewSearchText = candidate.SenderAddress;
    }

    /// <summary>
    /// Reorders by clearing and re-adding into the same collection instance, so anything bound to
    /// it sees the new order.
    /// </summary>
    private void ApplyContentRulesSort()
    {
        var ordered = SortableCollection.Order(ContentRules, _contentRulesSortState, ContentRuleSortKeys).ToList();
        ContentRules.Clear();
        foreach (var rule in ordered)
        {
            ContentRules.Add(rule);
        }
    }

    /// <summary>
    /// Only custom folders are sorted. Built-in options keep their order and come first, followed
    /// by the sorted custom ones. With no custom folders, the list is left untouched.
    /// </summary>
    private void ApplyCustomFoldersSort()
    {
        var customFolders = DestinationOptions.Where(option => option.IsCustom).ToList();
        if (customFolders.Count == 0)
        {
            return;
        }

        var sortedCustomFolders = SortableCollection.Order(customFolders, _customFoldersSortState, CustomFolderSortKeys).ToList();
        var builtInFolders = DestinationOptions.Where(option => !option.IsCustom).ToList();
        DestinationOptions.Clear();
        foreach (var option in builtInFolders.Concat(sortedCustomFolders))
        {
            DestinationOptions.Add(option);
        }
    }

    private void ApplyMovedHistorySort()
    {
        var ordered = SortableCollection.Order(ScheduledMovedMessages, _movedHistorySortState, MovedHistorySortKeys).ToList();
        ScheduledMovedMessages.Clear();
        foreach (var message in ordered)
        {
            ScheduledMovedMessages.Add(message);
        }
    }

    /// <summary>
    /// The review sort is saved in the same write as all other UI preferences.
    /// </summary>
    private void PersistReviewSortPreferences()
    {
        PersistUiPreferencesAsync();
    }

    /// <summary>
    /// Applies the stored sort states, density and presets, dropping presets with blank names. It
    /// then points the combo at the primary sort column, or at null if the key matches no column.
    /// Loading is marked done only after that, so earlier save calls do not overwrite stored
    /// values. Cancellation leaves the flag false, so nothing is saved later; any other failure
    /// still sets it.
    /// </summary>
    private async Task LoadUiPreferencesAsync()
    {
        try
        {
            var preferences = await _uiPreferencesStore.LoadAsync(_lifetime.Token).ConfigureAwait(true);
            preferences.OrganizationReviewSort.ApplyTo(_reviewSortState);
            preferences.ContentRulesSort.ApplyTo(_contentRulesSortState);
            preferences.CustomFoldersSort.ApplyTo(_customFoldersSortState);
            preferences.MovedHistorySort.ApplyTo(_movedHistorySortState);
            // The DenseReviewRows setter calls PersistUiPreferencesAsync, which returns at once
            // because loading is not yet flagged done.
            DenseReviewRows = preferences.DenseReviewRows;
            ReviewPresets.Clear();
            foreach (var preset in preferences.OrganizationPresets.Where(preset => !string.IsNullOrWhiteSpace(preset.Name)))
            {
                ReviewPresets.Add(preset);
            }

            if (_reviewSortState.Primary is not null)
            {
                var column = ReviewSortColumns.OrganizationReview
                    .FirstOrDefault(c => string.Equals(c.Key, _reviewSortState.Primary.ColumnKey, StringComparison.OrdinalIgnoreCase));
                _selectedSortComboKey = column?.DisplayName;
                OnPropertyChanged(nameof(SelectedSortComboKey));
            }

            _uiPreferencesLoaded = true;
            if (IsReview)
            {
                RefreshReviewDestinationFilter();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            _uiPreferencesLoaded = true;
        }
    }

    /// <summary>
    /// Reloads the stored preferences and overwrites only the fields this part owns, so other
    /// stored settings are kept, then saves them. Cancellation is silent; any other error is shown
    /// on the status line.
    /// </summary>
    private async Task PersistUiPreferencesAsync()
    {
        if (!_uiPreferencesLoaded)
        {
            return;
        }

        try
        {
            var preferences = await _uiPreferencesStore.LoadAsync(_lifetime.Token).ConfigureAwait(true);
            preferences.OrganizationReviewSort = SortPreferenceState.From(_reviewSortState);
            preferences.ContentRulesSort = SortPreferenceState.From(_contentRulesSortState);
            preferences.CustomFoldersSort = SortPreferenceState.From(_customFoldersSortState);
            preferences.MovedHistorySort = SortPreferenceState.From(_movedHistorySortState);
            preferences.DenseReviewRows = DenseReviewRows;
            preferences.OrganizationPresets = ReviewPresets.ToList();
            await _uiPreferencesStore.SaveAsync(preferences, _lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ReviewExportStatus = "Preferences could not be saved: " + ex.Message;
            OnPropertyChanged(nameof(HasReviewExportStatus));
        }
    }
}
