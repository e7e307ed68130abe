/*
 * Keeps per-account Organization settings and the scheduled Daily review in step with the bound
 * UI. Schedule, statistics, custom-folder and content-rule loads each start with a version counter
 * bump and are chained into a task field. A load applies its result only while its version and the
 * account's SessionId are both still current. A scheduled run first claims the local day through
 * the schedule store, then waits for those loads, scans, applies exact-sender moves and maps the
 * final UI state to a result. Saving the schedule persists it first, then updates the Windows
 * task, and reports each outcome separately.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.Services;
using EmailJanitor.Desktop.Views;

namespace EmailJanitor.Desktop.ViewModels;

public sealed partial class OrganizationViewModel : ObservableObject, IAsyncDisposable
{
/// <summary>
/// Assigns the backing fields directly, bypassing the property setters, then raises change
/// notifications for the three fields and for every derived text that reads the cutoff. It also
/// re-evaluates the save command so its can-execute reflects the new values.
/// </summary>
private void ApplyDailyCutoffToUi(TimeOnly cutoff)
{
_dailyCutoffHourText = CurrentDayCutoffTimeInput.GetHourText(cutoff);
_dailyCutoffMinuteText = CurrentDayCutoffTimeInput.GetMinuteText(cutoff);
_dailyCutoffMeridiem = CurrentDayCutoffTimeInput.GetMeridiem(cutoff);
OnPropertyChanged(nameof(DailyCutoffHourText));
OnPropertyChanged(nameof(DailyCutoffMinuteText));
OnPropertyChanged(nameof(DailyCutoffMeridiem));
OnPropertyChanged(nameof(DailyCutoffTimeText));
OnPropertyChanged(nameof(IsCurrentDayProtectionEnabled));
OnPropertyChanged(nameof(CurrentDayProtectionCardDescription));
OnPropertyChanged(nameof(OrganizationPlanIntroText));
OnPropertyChanged(nameof(PageTitle));
OnPropertyChanged(nameof(PageSubtitle));
OnPropertyChanged(nameof(DailyCutoffHelperText));
SaveDailyCutoffCommand.NotifyCanExecuteChanged();
}

/// <summary>
/// The error flag is set before the message, so a binding that reacts to the message sees the
/// matching flag. The derived success property is then raised once both values are in place.
/// </summary>
private void SetDailyCutoffStatus(string message, bool isError)
{
IsDailyCutoffStatusError = isError;
DailyCutoffStatus = message;
OnPropertyChanged(nameof(IsDailyCutoffStatusSuccess));
}


/// <summary>
/// Claims the current Organization day for background Daily review when the persisted local-day
/// attempt marker has not already consumed it. The marker is the cross-process guard, so an app
/// restart, concurrent timer tick, or Scheduled task invocation cannot perform a second scan for the
/// same account on the same local day.
/// </summary>
public async Task<bool> TryClaimScheduledScanForAccountAsync(
string accountId,
DateTimeOffset now,
CancellationToken cancellationToken)
{
// A non-Pro session or a blank account id never claims a day, so no scan can start for it.
if (!IsProEnabled || string.IsNullOrWhiteSpace(accountId))
{
return false;
}

try
{
// Any failure in this load, the due check or the save falls to the catch blocks and reports not
// claimed, so no scan runs.
var accountSettings = await _dailyScheduleStore.LoadAsync(accountId, cancellationToken);
if (!accountSettings.IsDue(now))
{
return false;
}

// DateTimeOffset.DateTime keeps the clock time at the given offset. For example, 23:30 at -05:00
// yields that calendar date, not the next UTC day, so the marker records the caller's local day.
var localDate = DateOnly.FromDateTime(now.DateTime);
var attemptedSettings = accountSettings with { LastAttemptLocalDate = localDate };
// The marker is persisted before true is returned, so the day stays consumed even if the later run
// is deferred or fails.
await _dailyScheduleStore.SaveAsync(accountId, attemptedSettings, cancellationToken);

// The in-memory copy and helper text are refreshed only when the claimed account is the one
// currently shown, compared case-insensitively.
if (Account is not null &&
string.Equals(Account.AccountId, accountId, StringComparison.OrdinalIgnoreCase))
{
_dailyScheduleSettings = attemptedSettings;
OnPropertyChanged(nameof(DailyScheduleHelperText));
}

return true;
}
catch (OperationCanceledException)
{
return false;
}
catch
{
return false;
}
}

/// <summary>
/// Removes the managed closed-app schedule task for the account.
/// </summary>
public Task DisableScheduledTaskForAccountAsync(string accountId)
{
return DisableClosedAppScheduleTaskSafelyAsync(accountId);
}

/// <summary>
/// Runs a claimed background review, applies moves for explicitly authorized senders, and reports
/// the resulting state.
/// </summary>
public async Task<ScheduledOrganizationScanResult> RunScheduledClaimedScanAsync()
{
// Snapshot the account so that each check after an await can tell whether the session changed
// meanwhile.
var scanAccount = Account;
if (scanAccount is null || !IsProEnabled)
{
return ScheduledOrganizationScanResult.NotEligible;
}

try
{
// Waits for every chained settings load so the scan sees loaded custom folders, rules, cutoff and
// schedule. It resumes on the captured context because UI-bound state is read next.
await Task.WhenAll(_customFolderLoadTask, _contentRuleLoadTask, _dailyCutoffLoadTask, _dailyScheduleLoadTask)
.ConfigureAwait(true);
}
catch
{
// The current values, if any, remain usable.
}

// The account may have disconnected, switched or lost Pro while the loads were awaited.
if (Account is null || Account.SessionId != scanAccount.SessionId || !IsProEnabled)
{
return ScheduledOrganizationScanResult.NotEligible;
}

// Any open dialog, running operation or settings load or save yields Deferred rather than
// interrupting what the user is doing.
if (IsReview || IsMoving || IsScanning || IsAnyDialogOpen || IsCustomFolderLoading ||
IsCustomFolderSaving || IsCustomFolderDeleting || IsContentRuleLoading || IsContentRuleSaving ||
IsDailyCutoffLoading || IsDailyCutoffSaving || IsDailyScheduleLoading || IsDailyScheduleSaving)
{
return ScheduledOrganizationScanResult.Deferred;
}

// A Scheduled run, unlike a manual click, must refresh a terminal result. A rejected review,
// zero-message completion, empty mailbox, or previous error is not a complete answer for the
// current day. A ready state that is still blocked is deferred.
if (IsCompleted || IsEmpty || IsError)
{
ResetForAnotherScan();
}

if (!IsReady)
{
return ScheduledOrganizationScanResult.Deferred;
}

// A scheduled scan is not interactive: no user content rules, no cleanup of other folders, and a
// connection failure is reported rather than deferred.
await ScanAsync(applyUserContentRules: false, deferConnectionFailure: false)
.ConfigureAwait(true);

// A different SessionId after the scan means the results belong to another session, so they are
// reported as Failed.
if (Account is null || Account.SessionId != scanAccount.SessionId)
{
return ScheduledOrganizationScanResult.Failed;
}

if (State == OrganizationUiState.Review)
{
// A genuine From now on rule is explicit authorization. Apply only those messages, then
// report whatever remains in Review.
var automaticMove = await RunScheduledAuthorizedMovesAsync()
.ConfigureAwait(true);

if (Account is null || Account.SessionId != scanAccount.SessionId)
{
return ScheduledOrganizationScanResult.Failed;
}

if (State == OrganizationUiState.Review)
{
// For example, 3 automatic moves with mail still in Review gives AuthorizedMovesAndReviewReady.
// Zero moves gives plain ReviewReady.
return automaticMove.Moved > 0
? ScheduledOrganizationScanResult.AuthorizedMovesAndReviewReady
: ScheduledOrganizationScanResult.ReviewReady;
}

// Completed after zero automatic moves does not return here. It falls through to the switch and
// maps to NoReviewNeeded.
if (State == OrganizationUiState.Completed && automaticMove.Moved > 0)
{
return ScheduledOrganizationScanResult.AuthorizedMovesCompleted;
}

if (State == OrganizationUiState.Error)
{
return ScheduledOrganizationScanResult.Failed;
}
}

// Completed and Empty both mean nothing is left for Review. Error, and any state not listed, count
// as Failed.
return State switch
{
OrganizationUiState.Review => ScheduledOrganizationScanResult.ReviewReady,
OrganizationUiState.Empty => ScheduledOrganizationScanResult.NoReviewNeeded,
OrganizationUiState.Completed => ScheduledOrganizationScanResult.NoReviewNeeded,
OrganizationUiState.Error => ScheduledOrganizationScanResult.Failed,
_ => ScheduledOrganizationScanResult.Failed
};
}

/// <summary>
/// Rebuilds the audit from scratch and collapses it. A null list yields an empty audit. Invalid
/// receipts are dropped, and the rest are ordered newest first, with ties broken by sender name
/// ignoring case.
/// </summary>
private void SetScheduledMovedAudit(IReadOnlyList<OrganizationMovedMessageReceipt> verifiedMoves)
{
ScheduledMovedMessages.Clear();
IsScheduledMovedAuditExpanded = false;

if (verifiedMoves is not null)
{
foreach (var move in verifiedMoves
.Where(move => move.IsValid)
.OrderByDescending(move => move.ReceivedAt)
.ThenBy(move => move.SenderName, StringComparer.OrdinalIgnoreCase))
{
ScheduledMovedMessages.Add(new ScheduledMovedMessageAuditViewModel(move));
}
}

RaiseScheduledMovedAuditProperties();
}

private void ClearScheduledMovedAudit()
{
// When the list is already empty and collapsed, the early return skips redundant notifications.
if (ScheduledMovedMessages.Count == 0 && !IsScheduledMovedAuditExpanded)
{
return;
}

ScheduledMovedMessages.Clear();
IsScheduledMovedAuditExpanded = false;
RaiseScheduledMovedAuditProperties();
}

private void ToggleScheduledMovedAudit()
{
// Toggling is ignored when there is nothing to show or an operation is running.
if (!HasScheduledMovedMessages || IsBusy)
{
return;
}

IsScheduledMovedAuditExpanded = !IsScheduledMovedAuditExpanded;
}

private void RaiseScheduledMovedAuditProperties()
{
OnPropertyChanged(nameof(HasScheduledMovedMessages));
OnPropertyChanged(nameof(ScheduledMovedMessageCount));
OnPropertyChanged(nameof(ScheduledMovedAuditHeadline));
OnPropertyChanged(nameof(ScheduledMovedAuditActionLabel));
// Besides the toggle command, the three mailbox commands are re-evaluated whenever the audit list
// or its expansion is reset.
ToggleScheduledMovedAuditCommand.NotifyCanExecuteChanged();
RefreshMailboxCommand.NotifyCanExecuteChanged();
OpenMailboxFolderCommand.NotifyCanExecuteChanged();
LoadMoreMailboxMessagesCommand.NotifyCanExecuteChanged();
}

/// <summary>
/// Builds up to three lines. With N0 and plural choice, moved 1 gives "1 message was moved" and
/// moved 1200 gives "1,200 messages were moved" in an en-US culture. The joined text replaces
/// ReviewNotice. When no line applies, the existing notice is left untouched.
/// </summary>
private void AppendScheduledAuthorizedReviewNotice(int moved, int skipped, string cutoffReviewNotice)
{
var notices = new List<string>();
if (moved > 0)
{
notices.Add($"Scheduled run: {moved:N0} message{(moved == 1 ? " was" : "s were")} moved automatically using an exact-sender From now on preference. All other mail still requires Review.");
}

if (skipped > 0)
{
notices.Add($"{skipped:N0} previously authorized message{(skipped == 1 ? " could" : "s could")} not be moved automatically and remain available for Review or retry.");
}

if (!string.IsNullOrWhiteSpace(cutoffReviewNotice))
{
notices.Add(cutoffReviewNotice);
}

if (notices.Count > 0)
{
ReviewNotice = string.Join(Environment.NewLine, notices);
}
}

private void BeginDailyScheduleLoad(ConnectedAccountContext account)
{
// Bumping the version makes any earlier in-flight load fail its currency check and discard its
// result.
var loadVersion = ++_dailyScheduleLoadVersion;
ClearDailyScheduleStatus();
IsDailyScheduleLoading = true;
var loadTask = LoadDailyScheduleAsync(account, loadVersion);
// Chaining with WhenAll makes the field complete only after every load started so far has
// finished, and RunScheduledClaimedScanAsync awaits exactly that.
_dailyScheduleLoadTask = Task.WhenAll(_dailyScheduleLoadTask, loadTask);
}

private async Task LoadDailyScheduleAsync(ConnectedAccountContext account, int loadVersion)
{
try
{
var settings = await _dailyScheduleStore.LoadAsync(account.AccountId, _lifetime.Token).ConfigureAwait(true);
if (!IsCurrentDailyScheduleLoad(account, loadVersion))
{
return;
}

ApplyDailyScheduleSettings(settings);
// The Windows task is synced only for Pro sessions. If that sync fails, the loaded settings stay
// applied and only a status error is shown.
if (IsProEnabled)
{
try
{
await _dailyScheduleTaskService.ConfigureAsync(
account.AccountId,
settings.Time,
settings.Enabled,
settings.AllowWhileClosed,
_lifetime.Token).ConfigureAwait(true);
}
catch
{
if (IsCurrentDailyScheduleLoad(account, loadVersion))
{
SetDailyScheduleStatus("The schedule is saved for this app session, but Windows could not update the closed-app daily task.", isError: true);
}
}
}
}
catch (OperationCanceledException)
{
}
catch
{
// When the stored schedule cannot be read, the store defaults are applied and the status says
// scheduling is off.
if (IsCurrentDailyScheduleLoad(account, loadVersion))
{
ApplyDailyScheduleSettings(_dailyScheduleStore.DefaultSettings);
SetDailyScheduleStatus("The saved Daily review schedule could not be loaded. Scheduling is off.", isError: true);
}
}
finally
{
// Only the newest load clears the flag. A stale load finishing late must not end the loading state
// of a newer one.
if (IsCurrentDailyScheduleLoad(account, loadVersion))
{
IsDailyScheduleLoading = false;
}
}
}

/// <summary>
/// A newer load or a reconnect with a different SessionId makes this false, even for the same
/// account id.
/// </summary>
private bool IsCurrentDailyScheduleLoad(ConnectedAccountContext account, int loadVersion) =>
loadVersion == _dailyScheduleLoadVersion &&
Account is not null &&
Account.SessionId == account.SessionId;

/// <summary>
/// Time fields are required only when the schedule is enabled. A disabled schedule can be saved
/// with blank fields.
/// </summary>
private bool CanSaveDailySchedule() =>
IsReady &&
IsAvailable &&
!IsDailyScheduleLoading &&
!IsDailyScheduleSaving &&
(!IsDailyScheduleEnabled ||
(!string.IsNullOrWhiteSpace(DailyScheduleHourText) &&
!string.IsNullOrWhiteSpace(DailyScheduleMinuteText) &&
!string.IsNullOrWhiteSpace(DailyScheduleMeridiem)));

private async Task SaveDailyScheduleAsync()
{
var account = Account;
if (account is null)
{
return;
}

// Starts from the persisted time so a disabled schedule with an unreadable draft keeps its
// previous time.
var scheduledTime = _dailyScheduleSettings.Time;
if (IsDailyScheduleEnabled &&
!DailyScheduleTimeInput.TryCompose(
DailyScheduleHourText,
DailyScheduleMinuteText,
DailyScheduleMeridiem,
out scheduledTime))
{
SetDailyScheduleStatus("Enter a valid time from 1:00 through 12:59 and choose AM or PM.", isError: true);
return;
}

// When disabled, a valid draft time is still kept for later. An invalid draft is ignored silently
// instead of blocking the save.
if (!IsDailyScheduleEnabled &&
DailyScheduleTimeInput.TryCompose(DailyScheduleHourText, DailyScheduleMinuteText, DailyScheduleMeridiem, out var draftTime))
{
scheduledTime = draftTime;
}

var settings = _dailyScheduleSettings.WithUserConfiguration(
IsDailyScheduleEnabled,
scheduledTime,
AllowScheduledScanWhileClosed,
DateTimeOffset.Now);

// The save version plays the same role as the load version: only the newest save may apply its
// result, report status or clear the saving flag.
var saveVersion = ++_dailyScheduleSaveVersion;
IsDailyScheduleSaving = true;
try
{
var saveTask = _dailyScheduleStore.SaveAsync(account.AccountId, settings, _lifetime.Token);
// Chained like the loads, so the field completes only after every save started so far has
// finished.
_dailyScheduleSaveTask = Task.WhenAll(_dailyScheduleSaveTask, saveTask);
await saveTask.ConfigureAwait(true);
if (!IsCurrentDailyScheduleSave(account, saveVersion))
{
return;
}

_dailyScheduleSettings = settings;
ApplyDailyScheduleSettings(settings);

// The OS task is configured only after the store save succeeds, so a persisted schedule never
// depends on Task Scheduler being available.
var taskSchedulerSucceeded = true;
try
{
await _dailyScheduleTaskService.ConfigureAsync(
account.AccountId,
settings.Time,
settings.Enabled,
settings.AllowWhileClosed,
_lifetime.Token).ConfigureAwait(true);
}
catch (OperationCanceledException)
{
// Cancellation bypasses the failure flag and reaches the outer handler, which ends the save
// silently.
throw;
}
catch
{
taskSchedulerSucceeded = false;
}

if (!IsCurrentDailyScheduleSave(account, saveVersion))
{
return;
}

if (!taskSchedulerSucceeded)
{
// The wording depends on whether closed-app launch was requested: either in-app runs still work,
// or the previous task could not be updated.
SetDailyScheduleStatus(
settings.Enabled && settings.AllowWhileClosed
? "Daily review is saved and will run while E-Mail Janitor is open, but Windows could not enable closed-app launch."
: "Daily review is saved, but Windows could not update the previous closed-app task. Only existing exact-sender From now on preferences are eligible for scheduled movement.",
isError: true);
return;
}

// The time is formatted with the current culture, for example 7:05 PM for 19:05 in en-US.
var closedAppText = settings.Enabled && settings.AllowWhileClosed
? " Windows may start E-Mail Janitor at that time if it is closed."
: string.Empty;
var message = settings.Enabled
? "Daily review saved for " + settings.Time.ToString("h:mm tt", CultureInfo.CurrentCulture) +
". It may move only exact-sender From now on mail; everything else stops at Review." +
closedAppText
: "Daily review scheduling is off.";
SetDailyScheduleStatus(message, isError: false);
}
catch (OperationCanceledException)
{
}
catch
{
// When the store save itself throws, _dailyScheduleSettings has not yet been replaced, so the
// previous schedule remains in effect.
if (IsCurrentDailyScheduleSave(account, saveVersion))
{
SetDailyScheduleStatus("The Daily review schedule could not be saved. The previous setting is still in use.", isError: true);
}
}
finally
{
if (IsCurrentDailyScheduleSave(account, saveVersion))
{
IsDailyScheduleSaving = false;
}
}
}

private bool IsCurrentDailyScheduleSave(ConnectedAccountContext account, int saveVersion) =>
saveVersion == _dailyScheduleSaveVersion &&
Account is not null &&
Account.SessionId == account.SessionId;

/// <summary>
/// Writes backing fields to avoid setter side effects, then notifies. The closed-app option is
/// shown as off whenever the schedule is disabled, whatever was stored.
/// </summary>
private void ApplyDailyScheduleSettings(OrganizationDailyScheduleSettings settings)
{
_dailyScheduleSettings = settings;
_isDailyScheduleEnabled = settings.Enabled;
_dailyScheduleHourText = DailyScheduleTimeInput.GetHourText(settings.Time);
_dailyScheduleMinuteText = DailyScheduleTimeInput.GetMinuteText(settings.Time);
_dailyScheduleMeridiem = DailyScheduleTimeInput.GetMeridiem(settings.Time);
_allowScheduledScanWhileClosed = settings.Enabled && settings.AllowWhileClosed;
OnPropertyChanged(nameof(IsDailyScheduleEnabled));
OnPropertyChanged(nameof(DailyScheduleHourText));
OnPropertyChanged(nameof(DailyScheduleMinuteText));
OnPropertyChanged(nameof(DailyScheduleMeridiem));
OnPropertyChanged(nameof(DailyScheduleTimeText));
OnPropertyChanged(nameof(AllowScheduledScanWhileClosed));
OnPropertyChanged(nameof(DailyScheduleHelperText));
SaveDailyScheduleCommand.NotifyCanExecuteChanged();
}

private void ResetDailyScheduleUi()
{
ApplyDailyScheduleSettings(_dailyScheduleStore.DefaultSettings);
ClearDailyScheduleStatus();
}

/// <summary>
/// Attempts the OS cleanup independently of user notification.
/// </summary>
private async Task DisableClosedAppScheduleTaskSafelyAsync(string accountId)
{
try
{
await _dailyScheduleTaskService.RemoveAsync(accountId, CancellationToken.None).ConfigureAwait(false);
}
catch
{
// Do not delay disconnect or report an error if Windows Task Scheduler is temporarily unavailable.
}
}

private void SetDailyScheduleStatus(string message, bool isError)
{
IsDailyScheduleStatusError = isError;
DailyScheduleStatus = message;
OnPropertyChanged(nameof(IsDailyScheduleStatusSuccess));
}

private void ClearDailyScheduleStatus()
{
IsDailyScheduleStatusError = false;
DailyScheduleStatus = string.Empty;
OnPropertyChanged(nameof(IsDailyScheduleStatusSuccess));
}

private void BeginStatisticsLoad(ConnectedAccountContext account)
{
// Statistics have no loading flag; only the status text is cleared before the new load starts.
var loadVersion = ++_statisticsLoadVersion;
StatisticsStatus = string.Empty;
var loadTask = LoadStatisticsAsync(account, loadVersion);
_statisticsLoadTask = Task.WhenAll(_statisticsLoadTask, loadTask);
}

private async Task LoadStatisticsAsync(ConnectedAccountContext account, int loadVersion)
{
try
{
var snapshot = await _statisticsStore.LoadAsync(account.AccountId, _lifetime.Token).ConfigureAwait(true);
if (!IsCurrentStatisticsLoad(account, loadVersion))
{
return;
}

// The current run is kept only when the state is already Completed when the load returns; otherwise
// the stored last run replaces it.
ApplyStatisticsSnapshot(snapshot, preserveCurrentRun: State == OrganizationUiState.Completed);
}
catch (OperationCanceledException)
{
}
catch
{
// The stored snapshot is not applied on failure, so whatever run results are already shown remain.
if (IsCurrentStatisticsLoad(account, loadVersion))
{
StatisticsStatus = "Lifetime Organization statistics could not be loaded. Current-run results are still available.";
}
}
}

private bool IsCurrentStatisticsLoad(ConnectedAccountContext account, int loadVersion) =>
loadVersion == _statisticsLoadVersion &&
Account is not null &&
Account.SessionId == account.SessionId;

private void BeginCustomFolderLoad(ConnectedAccountContext account)
{
// Destinations are reset before loading so the previous account's custom folders are not offered
// while this one loads.
var loadVersion = ++_customFolderLoadVersion;
ResetDestinationOptions();
ClearCustomFolderStatus();
IsCustomFolderLoading = true;
var loadTask = LoadCustomFoldersAsync(account, loadVersion);
_customFolderLoadTask = Task.WhenAll(_customFolderLoadTask, loadTask);
}

private async Task LoadCustomFoldersAsync(ConnectedAccountContext account, int loadVersion)
{
try
{
var names = await _customFolderStore.LoadAsync(account.AccountId, _lifetime.Token).ConfigureAwait(true);
if (!IsCurrentFolderLoad(account, loadVersion))
{
return;
}

ApplyCustomFolderNames(names);
}
catch (OperationCanceledException)
{
}
catch
{
if (IsCurrentFolderLoad(account, loadVersion))
{
// The status tells the user the default folders are still available.
SetCustomFolderStatus("Saved custom folders could not be loaded. The default folders are still available.", isError: true);
}
}
finally
{
if (IsCurrentFolderLoad(account, loadVersion))
{
IsCustomFolderLoading = false;
}
}
}

private bool IsCurrentFolderLoad(ConnectedAccountContext account, int loadVersion) =>
loadVersion == _customFolderLoadVersion &&
Account is not null &&
Account.SessionId == account.SessionId;

private void BeginContentRuleLoad(ConnectedAccountContext account)
{
// Clears the rule list and draft inputs so nothing from the previous account stays editable while
// loading.
var loadVersion = ++_contentRuleLoadVersion;
ContentRules.Clear();
NewContentRuleTerms = string.Empty;
SelectedContentRuleDestination = null;
ClearContentRuleStatus();
IsContentRuleLoading = true;
var loadTask = LoadContentRulesAsync(account, loadVersion);
_contentRuleLoadTask = Task.WhenAll(_contentRuleLoadTask, loadTask);
}

private async Task LoadContentRulesAsync(ConnectedAccountContext account, int loadVersion)
{
try
{
var rules = await _contentRuleStore.LoadAsync(account.AccountId, _lifetime.Token).ConfigureAwait(true);
if (!IsCurrentContentRuleLoad(account, loadVersion))
{
return;
}

ApplyContentRules(rules);
// Only a current load changes the failure flag. A later successful load clears a failure left by
// an earlier one.
_contentRuleLoadFailed = false;
}
catch (OperationCanceledException)
{
}
catch
{
if (IsCurrentContentRuleLoad(account, loadVersion))
{
// The failure flag is set together with a status saying scanning is stopped until the rules are
// restored.
_contentRuleLoadFailed = true;
SetContentRuleStatus("Saved content rules could not be loaded. Scanning is stopped until they can be restored. Nothing moved.", isError: true);
}
}
finally
{
if (IsCurrentContentRuleLoad(account, loadVersion))
{
IsContentRuleLoading = false;
}
}
}

private bool IsCurrentContentRuleLoad(ConnectedAccountContext account, int loadVersion) =>
loadVersion == _contentRuleLoadVersion &&
Account is not null &&
Account.SessionId == account.SessionId;

/// <summary>
/// Rebuilds the view models in store order, then sorts, then re-evaluates the add and remove
/// commands against the new list.
/// </summary>
private void ApplyContentRules(IEnumerable<OrganizationContentRule> rules)
{
ContentRules.Clear();
foreach (var rule in rules)
{
ContentRules.Add(new OrganizationContentRuleViewModel(rule));
}

ApplyContentRulesSort();
AddContentRuleCommand.NotifyCanExecuteChanged();
RemoveContentRuleCommand.NotifyCanExecuteChanged();
}

private bool CanAddCustomFolder() =>
IsReady &&
IsAvailable &&
!IsAnyDialogOpen &&
!IsCustomFolderLoading &&
!IsCustomFolderSaving &&
!IsCustomFolderDeleting &&
!string.IsNullOrWhiteSpace(NewCustomFolderName);

private async Task AddCustomFolderAsync()
{
// Snapshot one account first so every subsequent persistence/status completion can prove it
// remains current.
var account = Account;
if (account is null)
{
SetCustomFolderStatus("Connect the account before adding a folder.", isError: true);
return;
}

// Normalization can reject the name, and its validation message is shown as given.
if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(NewCustomFolderName, out var normalizedName, out var validationMessage))
{
SetCustomFolderStatus(validationMessage, isError: true);
return;
}

// Duplicates are checked against every destination, built-in ones included, ignoring case.
if (DestinationOptions.Any(option => string.Equals(option.DisplayName, normalizedName, StringComparison.OrdinalIgnoreCase)))
{
SetCustomFolderStatus("That destination is already available.", isError: true);
return;
}

// Saves the full custom list, not just the new name. For example, existing "Receipts" and "archive
// 2" plus "Bills" saves ["archive 2", "Bills", "Receipts"], deduplicated and ordered ignoring
// case.
var customNames = DestinationOptions
.Where(option => option.IsCustom)
.Select(option => option.DisplayName)
.Append(normalizedName)
.Distinct(StringComparer.OrdinalIgnoreCase)
.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
.ToArray();

IsCustomFolderSaving = true;
try
{
var saveTask = _customFolderStore.SaveAsync(account.AccountId, customNames, _lifetime.Token);
_customFolderMutationTask = Task.WhenAll(_customFolderMutationTask, saveTask);
await saveTask.ConfigureAwait(true);
// No version counter is used here, so only a session change discards the result.
if (Account is null || Account.SessionId != account.SessionId)
{
return;
}

ApplyCustomFolderNames(customNames);
NewCustomFolderName = string.Empty;
SetCustomFolderStatus(normalizedName + " is available for this account. It will be created only when a confirmed plan uses it.", isError: false);
}
catch (OperationCanceledException)
{
}
catch
{
if (Account is not null && Account.SessionId == account.SessionId)
{
SetCustomFolderStatus("The folder name could not be saved. No server folder was created.", isError: true);
}
}
finally
{
// Cleared unconditionally, unlike the loads, which clear their flag only while still current.
IsCustomFolderSaving = false;
}
}

private bool CanRequestRemoveCustomFolder(ProFolderOption option) =>
option.IsCustom &&
IsReady &&
IsAvailable &&
!IsAnyDialogOpen &&
!IsCustomFolderLoading &&
!IsCustomFolderSaving &&
!IsCustomFolderDeleting;

private void RequestRemoveCustomFolder(ProFolderOption option)
{
// Rechecks what the can-execute check cannot know: the option is still listed for this account and
// no content rule points at it.
ArgumentNullException.ThrowIfNull(option);
if (!option.IsCustom)
{
SetCustomFolderStatus("Only user-created folders can be removed. System and built-in organization folders are protected.", isError: true);
return;
}

if (!DestinationOptions.Any(existing =>
existing.IsCustom &&
string.Equals(existing.DisplayName, option.DisplayName, StringComparison.OrdinalIgnoreCase)))
{
SetCustomFolderStatus("That custom folder is no longer available for this account.", isError: true);
return;
}

if (ContentRules.Any(rule => string.Equals(rule.DestinationDisplay, option.DisplayName, StringComparison.OrdinalIgnoreCase)))
{
SetCustomFolderStatus("That folder is used by a content rule. Remove or redirect the rule first, then remove the folder.", isError: true);
return;
}

ClearCustomFolderStatus();
// The option is only held here until the confirmation dialog is answered; nothing is removed at
// this point.
_pendingCustomFolderDeletion = option;
OnPropertyChanged(nameof(CustomFolderDeleteTitle));
OnPropertyChanged(nameof(CustomFolderDeleteDetail));
IsCustomFolderDeleteConfirmationOpen = true;
}

/// <summary>
/// Confirmation requires the dialog to be open with a pending custom option, a connected account
/// and no running folder work.
/// </summary>
private bool CanConfirmRemoveCustomFolder() =>
IsCustomFolderDeleteConfirmationOpen &&
_pendingCustomFolderDeletion is ProFolderOption { IsCustom: true } &&
Account is not null &&
IsAvailable &&
!IsBusy &&
!IsCustomFolderLoading &&
!IsCustomFolderSaving &&
!IsCustomFolderDeleting;
}
