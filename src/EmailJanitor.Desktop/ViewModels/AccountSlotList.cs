/*
 * Keeps a fixed set of entry slots plus an unbounded list of accounts queued for connection, and
 * runs a sequential batch connect over both. ValidateSlots is shared by AddMore, which moves valid
 * slots into Accounts, and ConnectAllAsync, which connects list entries first and then valid
 * slots. Prefill and SyncSavedState realign entries with stored addresses. Prefill, AddMore,
 * Remove and SyncSavedState do nothing while IsConnecting is true, and a second ConnectAllAsync
 * returns an empty summary. Address or password edits in any slot, and any change to Accounts,
 * re-raise the count properties through RaiseCounts so bindings on them stay current.
 */
namespace EmailJanitor.Desktop.ViewModels;

using System.Collections.ObjectModel;

public sealed class AccountSlotList : ObservableObject
{
    /// <summary>
    /// Number of slots created by the constructor; Prefill sends any saved address beyond this
    /// count to Accounts instead.
    /// </summary>
    public const int SlotCount = 3;

    /// <summary>
    /// Syntax check used by ValidateSlots; when the constructor receives null it falls back to
    /// ReleaseEmailProviders.LooksLikeEmailAddress.
    /// </summary>
    private readonly Func<string, bool> _isValidEmail;
    private int? _maximumAccounts;
    private bool _isConnecting;
    private string _summaryText = string.Empty;
    private string _progressText = string.Empty;
    private string _addMoreText = string.Empty;

    public AccountSlotList(Func<string, bool>? isValidEmail = null)
    {
        _isValidEmail = isValidEmail ?? ReleaseEmailProviders.LooksLikeEmailAddress;

        for (var index = 0; index < SlotCount; index++)
        {
            // SlotNumber is 1-based, so the slots are numbered 1, 2 and 3.
            var entry = new PendingConnectionAccount { SlotNumber = index + 1 };
            // Only address and password edits re-raise the counts; other slot property changes,
            // such as status or IsActive, do not.
            entry.PropertyChanged += (_, eventArgs) =>
            {
                if (eventArgs.PropertyName == nameof(PendingConnectionAccount.EmailAddress) ||
                    eventArgs.PropertyName == nameof(PendingConnectionAccount.AppPassword))
                {
                    RaiseCounts();
                }
            };
            Slots.Add(entry);
        }

        // Any add, remove or clear on Accounts refreshes HasAccounts and HasAnythingToConnect.
        Accounts.CollectionChanged += (_, _) => RaiseCounts();
    }

    public ObservableCollection<PendingConnectionAccount> Slots { get; } = new();

    public ObservableCollection<PendingConnectionAccount> Accounts { get; } = new();

    /// <summary>
    /// Upper limit of accounts connected in one batch; null means no limit.
    /// </summary>
    public int? MaximumAccounts
    {
        get => _maximumAccounts;
        set
        {
            if (SetProperty(ref _maximumAccounts, value))
            {
                OnPropertyChanged(nameof(CanAddMore));
            }
        }
    }

    /// <summary>
    /// True only while no batch runs and no maximum is set; any non-null MaximumAccounts disables
    /// adding, however large it is.
    /// </summary>
    public bool CanAddMore => !IsConnecting && MaximumAccounts is null;

    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            if (SetProperty(ref _isConnecting, value))
            {
                OnPropertyChanged(nameof(CanAddMore));
            }
        }
    }

    public string SummaryText
    {
        get => _summaryText;
        private set
        {
            if (SetProperty(ref _summaryText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasSummary));
            }
        }
    }

    public bool HasSummary => !string.IsNullOrEmpty(SummaryText);

    public string AddMoreText
    {
        get => _addMoreText;
        private set
        {
            if (SetProperty(ref _addMoreText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasAddMoreText));
            }
        }
    }

    public bool HasAddMoreText => !string.IsNullOrEmpty(AddMoreText);

    public string ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value ?? string.Empty);
    }

    /// <summary>
    /// Recomputed on every read; its change notifications come only from RaiseCounts.
    /// </summary>
    public int FilledSlotCount => Slots.Count(slot => !slot.IsBlank);

    public bool HasAccounts => Accounts.Count > 0;

    public bool HasAnythingToConnect => Accounts.Count > 0 || FilledSlotCount > 0;

    /// <summary>
    /// List entries come before slots, the same order ConnectAllAsync connects in.
    /// </summary>
    public IEnumerable<PendingConnectionAccount> AllEntries => Accounts.Concat(Slots);

    /// <summary>
    /// Launch / reopen prefill: the saved accounts fill the slots (and the
    /// overflow list when more than three are stored).
    /// </summary>
    public void Prefill(IEnumerable<string> savedEmailAddresses)
    {
        if (IsConnecting)
        {
            return;
        }

        var emails = (savedEmailAddresses ?? [])
            .Where(email => !string.IsNullOrWhiteSpace(email))
            .Select(email => email.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Every slot and list entry is reset before refilling, so earlier input does not mix with
        // the saved addresses.
        foreach (var slot in Slots)
        {
            slot.Clear();
        }

        foreach (var entry in Accounts)
        {
            entry.ClearPassword();
        }

        Accounts.Clear();

        // Addresses fill slots 1 to 3 in order; with five saved addresses the fourth and fifth
        // become Ready list entries, which get no SlotNumber.
        for (var index = 0; index < emails.Length; index++)
        {
            if (index < SlotCount)
            {
                Slots[index].MarkSaved(emails[index]);
                continue;
            }

            var overflow = new PendingConnectionAccount();
            overflow.MarkSaved(emails[index]);
            overflow.SetStatus(AccountSlotStatusKind.Ready, "Saved — ready to connect");
            Accounts.Add(overflow);
        }

        SummaryText = string.Empty;
        AddMoreText = string.Empty;
        RaiseCounts();
    }

    /// <summary>
    /// Takes every valid filled slot into the connection list and empties those slots.
    /// </summary>
    public AccountSlotAddResult AddMore()
    {
        // Returns (0, 0) while connecting or when a maximum is set, leaving the slots untouched.
        if (!CanAddMore)
        {
            return new AccountSlotAddResult(Added: 0, Invalid: 0);
        }

        // Invalid slots keep their error and stay in place; only the valid ones, in slot order,
        // move into Accounts.
        var added = ValidateSlots(out var invalid);
        foreach (var account in added)
        {
            Accounts.Add(account.TakeForList());
        }

        // Message chosen by the (added, invalid) pair: (2, 0) gives "Saved 2 accounts to the
        // list…", while (1, 1) gives the mixed message asking to fix the remaining slot.
        AddMoreText = (added.Count, invalid) switch
        {
            (0, 0) => "Type an email address and app password in a slot first.",
            ( > 0, 0) => $"Saved {added.Count} {(added.Count == 1 ? "account" : "accounts")} to the list. The slots are clear for more.",
            (0, > 0) => "Fix the highlighted slot before adding it.",
            _ => $"Saved {added.Count} to the list. Fix the highlighted slot to add it too.",
        };
        SummaryText = string.Empty;
        RaiseCounts();

        return new AccountSlotAddResult(added.Count, invalid);
    }

    /// <summary>Removes one entry from the list (overflow) or clears one slot.</summary>
    public void Remove(PendingConnectionAccount entry)
    {
        if (entry is null || IsConnecting)
        {
            return;
        }

        // Slots are only ever cleared, never removed, so Slots keeps SlotCount entries; an entry
        // found in neither collection changes nothing, but the counts are still raised.
        if (Accounts.Remove(entry))
        {
            entry.ClearPassword();
        }
        else if (Slots.Contains(entry))
        {
            entry.Clear();
        }

        RaiseCounts();
    }

    /// <summary>
    /// Reconciles the screen with the accounts the store already holds: entries whose
    /// account is stored are marked saved and take its active state; a saved overflow
    /// entry without a password whose account is gone leaves the list, other entries
    /// are marked not saved. Nothing is connected here.
    /// </summary>
    public void SyncSavedState(IReadOnlyList<SavedAccountSlotInfo> saved)
    {
        if (IsConnecting)
        {
            return;
        }

        // Builds a case-insensitive map from trimmed address to the first stored record with that
        // address, so repeated addresses in the input cannot make ToDictionary throw.
        var savedByAddress = (saved ?? [])
            .Where(account => !string.IsNullOrWhiteSpace(account.EmailAddress))
            .GroupBy(account => account.EmailAddress.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Iterates over a snapshot because entries can be removed from Accounts inside the loop.
        foreach (var entry in Accounts.ToArray())
        {
            var address = entry.EmailAddress.Trim();
            if (savedByAddress.TryGetValue(address, out var match))
            {
                if (!entry.IsSaved)
                {
                    entry.MarkSaved(address);
                }

                entry.IsActive = match.IsActive;
            }
            else if (entry.IsSaved)
            {
                // A formerly saved entry whose stored account is gone leaves the list when it has
                // no password; with a password it stays and is marked not saved.
                if (string.IsNullOrEmpty(entry.AppPassword))
                {
                    Accounts.Remove(entry);
                }
                else
                {
                    entry.MarkNotSaved();
                }

                // Also applied to an entry just removed; only entries matched to a stored account
                // keep an active state.
                entry.IsActive = false;
            }
            else
            {
                entry.IsActive = false;
            }
        }

        foreach (var slot in Slots)
        {
            var address = slot.EmailAddress.Trim();
            // Blank slots never match, so they end up not saved and inactive.
            if (address.Length > 0 && savedByAddress.TryGetValue(address, out var match))
            {
                if (!slot.IsSaved)
                {
                    slot.MarkSaved(address);
                }

                slot.IsActive = match.IsActive;
            }
            else
            {
                if (slot.IsSaved)
                {
                    slot.MarkNotSaved();
                }

                slot.IsActive = false;
            }
        }

        RaiseCounts();
    }

    public async Task<AccountSlotConnectSummary> ConnectAllAsync(
        Func<PendingConnectionAccount, CancellationToken, Task<AccountSlotConnectResult>> connectOne,
        CancellationToken cancellationToken)
    {
        // A null callback throws before any state changes.
        ArgumentNullException.ThrowIfNull(connectOne);

        if (IsConnecting)
        {
            return AccountSlotConnectSummary.Empty;
        }

        var attempted = 0;
        var connected = 0;
        var failed = 0;
        var notAttempted = 0;
        string? lastConnected = null;

        // Setting IsConnecting first blocks AddMore, Remove, Prefill and SyncSavedState for the
        // whole batch; the outer finally resets it.
        IsConnecting = true;
        AddMoreText = string.Empty;

        int invalid;
        try
        {
            // List entries get a fresh status here; slots are reset inside ValidateSlots.
            foreach (var entry in Accounts)
            {
                entry.ResetStatus();
            }

            var validSlots = ValidateSlots(out invalid);
            var targets = Accounts.Concat(validSlots).ToList();
            // Entries beyond the maximum are marked Skipped and counted as not attempted: with a
            // maximum of 1 and three targets, the first is connected and the other two are
            // skipped.
            if (MaximumAccounts is { } maximum && targets.Count > maximum)
            {
                foreach (var entry in targets.Skip(maximum))
                {
                    entry.SetStatus(AccountSlotStatusKind.Skipped, "Not attempted — Basic connects one account at a time (unlock Pro for more)");
                    notAttempted++;
                }

                targets = targets.Take(maximum).ToList();
            }

            foreach (var entry in targets)
            {
                entry.SetStatus(AccountSlotStatusKind.Ready, "Waiting…");
            }

            // Once set, by cancellation, a StopBatch result or an exception, every remaining
            // target is skipped with this reason instead of attempted.
            string? stopReason = null;
            for (var index = 0; index < targets.Count; index++)
            {
                var entry = targets[index];
                // Cancellation is only polled between entries; during connectOne it takes effect
                // only if the callback throws OperationCanceledException.
                if (stopReason is null && cancellationToken.IsCancellationRequested)
                {
                    stopReason = "Not attempted — cancelled";
                }

                if (stopReason is not null)
                {
                    entry.SetStatus(AccountSlotStatusKind.Skipped, stopReason);
                    notAttempted++;
                }
                else
                {
                    ProgressText = $"Connecting {index + 1} of {targets.Count}…";
                    entry.SetStatus(AccountSlotStatusKind.Connecting, "Connecting…");
                    attempted++;

                    try
                    {
                        // ConfigureAwait(true) resumes on the captured context, so the status and
                        // progress updates after the await run on the same context as the bound
                        // UI.
                        var outcome = await connectOne(entry, cancellationToken).ConfigureAwait(true);
                        if (outcome.Succeeded)
                        {
                            connected++;
                            lastConnected = entry.EmailAddress.Trim();
                            entry.MarkSaved(lastConnected);
                            entry.SetStatus(AccountSlotStatusKind.Connected, "Connected ✓");
                        }
                        else
                        {
                            failed++;
                            entry.SetStatus(AccountSlotStatusKind.Failed, "Failed: " + (string.IsNullOrWhiteSpace(outcome.FailureReason)
                                ? "connection was not verified"
                                : outcome.FailureReason));
                            if (outcome.StopBatch)
                            {
                                stopReason = "Not attempted — connection state needs review";
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        failed++;
                        entry.SetStatus(AccountSlotStatusKind.Failed, "Failed: cancelled");
                        stopReason = "Not attempted — cancelled";
                    }
                    catch (Exception)
                    {
                        failed++;
                        entry.SetStatus(AccountSlotStatusKind.Failed, "Failed: unexpected error — see diagnostics");
                        stopReason = "Not attempted — connection state needs review";
                    }
                    finally
                    {
                        // Each target's password is cleared straight after its attempt, whatever
                        // the outcome.
                        entry.ClearPassword();
                    }
                }
            }
        }
        finally
        {
            // Clears passwords on every list entry and slot, including skipped and invalid ones,
            // even when an exception escapes the batch.
            foreach (var entry in AllEntries)
            {
                entry.ClearPassword();
            }

            ProgressText = string.Empty;
            IsConnecting = false;
            RaiseCounts();
        }

        // Each attempted entry adds exactly one to either connected or failed, so Attempted equals
        // Connected plus Failed.
        var result = new AccountSlotConnectSummary(
            Attempted: attempted,
            Connected: connected,
            Failed: failed,
            Invalid: invalid,
            NotAttempted: notAttempted,
            LastConnectedEmail: lastConnected);

        SummaryText = BuildSummaryText(result);
        return result;
    }

    /// <summary>
    /// With Connected 2, Failed 1, NotAttempted 1 and a Total of 4, this returns "2 of 4 accounts
    /// connected · 1 failed · 1 not attempted."
    /// </summary>
    public static string BuildSummaryText(AccountSlotConnectSummary summary)
    {
        var total = summary.Total;
        // A zero total gets a prompt instead of "0 of 0 accounts connected".
        if (total == 0)
        {
            return "Enter at least one email address and app password, then select Connect all.";
        }

        var accounts = total == 1 ? "account" : "accounts";
        var text = $"{summary.Connected} of {total} {accounts} connected";

        var details = new List<string>();
        if (summary.Failed > 0)
        {
            details.Add($"{summary.Failed} failed");
        }

        if (summary.Invalid > 0)
        {
            // Uses "needs" for exactly one and "need" otherwise.
            details.Add($"{summary.Invalid} need{(summary.Invalid == 1 ? "s" : string.Empty)} correction");
        }

        if (summary.NotAttempted > 0)
        {
            details.Add($"{summary.NotAttempted} not attempted");
        }

        return details.Count == 0 ? $"{text}." : $"{text} · {string.Join(" · ", details)}.";
    }

    public void ClearSummary()
    {
        SummaryText = string.Empty;
    }

    /// <summary>
    /// Blank slots are skipped and counted neither valid nor invalid; for the others, the first
    /// failing check in the chain sets ErrorText.
    /// </summary>
    private List<PendingConnectionAccount> ValidateSlots(out int invalidCount)
    {
        var valid = new List<PendingConnectionAccount>();
        // Duplicate detection is seeded with the addresses already in Accounts, so a slot
        // repeating a list entry or an earlier slot is rejected.
        var seen = new HashSet<string>(Accounts.Select(entry => entry.EmailAddress.Trim()), StringComparer.OrdinalIgnoreCase);
        invalidCount = 0;

        foreach (var account in Slots)
        {
            account.ResetStatus();
            if (account.IsBlank)
            {
                continue;
            }

            var address = account.EmailAddress.Trim();
            if (address.Length == 0)
            {
                account.ErrorText = "Enter the email address for this app password.";
            }
            else if (!_isValidEmail(address))
            {
                account.ErrorText = "Enter a valid email address, for example name@gmail.com.";
            }
            else if (!ReleaseEmailProviders.IsSupported(address))
            {
                account.ErrorText = "Only Gmail and Yahoo Mail addresses are supported in E-Mail Janitor 1.0.";
            }
            else if (seen.Contains(address))
            {
                account.ErrorText = "This address is already entered. Remove the duplicate.";
            }
            else if (!account.IsSaved && string.IsNullOrEmpty(account.AppPassword))
            {
                account.ErrorText = "App password required.";
            }

            // Recorded even when the slot is invalid, so a later slot with the same address is
            // flagged as a duplicate.
            if (address.Length > 0)
            {
                seen.Add(address);
            }
            
            if (account.HasError)
            {
                account.SetStatus(AccountSlotStatusKind.Failed, "Not added — fix this slot");
                invalidCount++;
            }
            else
            {
                valid.Add(account);
            }
        }

        return valid;
    }

    /// <summary>
    /// These three properties have no backing fields, so they must be re-raised whenever slot
    /// contents or Accounts change.
    /// </summary>
    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(FilledSlotCount));
        OnPropertyChanged(nameof(HasAccounts));
        OnPropertyChanged(nameof(HasAnythingToConnect));
    }
}
