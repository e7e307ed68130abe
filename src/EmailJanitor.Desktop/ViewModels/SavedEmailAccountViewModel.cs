using System;
using System.Runtime.CompilerServices;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// A displayable entry for a linked e-mail account. The e-mail address is the
/// identifier; this type never holds a password or access code.
///
/// Three distinct scan-result states:
///
/// * <see cref="IsOrganizationScanComplete"/> — the scan completed.
/// * <see cref="IsOrganizationScanFailed"/> — the scan ended in a terminal
///   failure, distinct from completed, waiting, and cancelled.
/// * <see cref="IsOrganizationScanCancelled"/> — the pass was stopped before
///   completion.
/// </summary>
public sealed class SavedEmailAccountViewModel : ObservableObject
{
    private bool _isActive;
    private bool _isSelectedForOrganization;
    private bool _isOrganizationScanActive;
    private bool _isOrganizationScanPreparing;
    private bool _isOrganizationScanComplete;
    private bool _isOrganizationScanFailed;
    private bool _isOrganizationScanCancelled;

    public SavedEmailAccountViewModel(
        string emailAddress,
        string providerDisplayName,
        bool isActive,
        bool isSelectedForOrganization = true)
    {
        // Both strings are required; a null address or provider name fails at construction rather
        // than at display time.
        EmailAddress = emailAddress ?? throw new ArgumentNullException(nameof(emailAddress));
        ProviderDisplayName = providerDisplayName ?? throw new ArgumentNullException(nameof(providerDisplayName));
        _isActive = isActive;
        _isSelectedForOrganization = isSelectedForOrganization;
    }

    public string EmailAddress { get; }

    public string ProviderDisplayName { get; }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (SetProperty(ref _isActive, value))
            {
                // StatusText falls back to "Active" or "Saved" from this flag, so it must be
                // re-raised here.
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public bool IsSelectedForOrganization
    {
        get => _isSelectedForOrganization;
        set
        {
            if (SetProperty(ref _isSelectedForOrganization, value))
            {
                // Only the row wording reads the selection flag; StatusText does not depend on it.
                OnPropertyChanged(nameof(OrganizationScanStatusText));
            }
        }
    }

    /// <summary>
    /// True while this account is being scanned. Starting a scan clears any
    /// earlier completed, failed, or cancelled state.
    /// </summary>
    public bool IsOrganizationScanActive
    {
        get => _isOrganizationScanActive;
        set
        {
            if (SetProperty(ref _isOrganizationScanActive, value))
            {
                if (value)
                {
                    // Clearing the outcome flags before raising text keeps an old "Scanned" or
                    // "Scan failed" from outranking the new scan, since completion is checked
                    // first in OrganizationScanStatusText.
                    IsOrganizationScanComplete = false;
                    IsOrganizationScanFailed = false;
                    IsOrganizationScanCancelled = false;
                }

                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(OrganizationScanStatusText));
            }
        }
    }

    /// <summary>
    /// True while this account's connection is being prepared.
    /// </summary>
    public bool IsOrganizationScanPreparing
    {
        get => _isOrganizationScanPreparing;
        set
        {
            // Preparing only shows while IsOrganizationScanActive is also true; on its own it
            // changes neither text.
            if (SetProperty(ref _isOrganizationScanPreparing, value))
            {
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(OrganizationScanStatusText));
            }
        }
    }

    /// <summary>
    /// True when this account's scan completed.
    /// </summary>
    public bool IsOrganizationScanComplete
    {
        get => _isOrganizationScanComplete;
        set
        {
            if (SetProperty(ref _isOrganizationScanComplete, value))
            {
                // Completion is terminal for the scan state — clear stale
                // failure/cancelled wording once success is recorded.
                if (value)
                {
                    // Each nested setter raises its own notifications, so listeners may briefly
                    // observe intermediate combinations during this cascade.
                    IsOrganizationScanPreparing = false;
                    IsOrganizationScanActive = false;
                    IsOrganizationScanFailed = false;
                    IsOrganizationScanCancelled = false;
                }

                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(OrganizationScanStatusText));
            }
        }
    }

    /// <summary>
    /// True when the scan ended in a terminal failure.
    /// </summary>
    public bool IsOrganizationScanFailed
    {
        get => _isOrganizationScanFailed;
        private set
        {
            if (SetProperty(ref _isOrganizationScanFailed, value))
            {
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(OrganizationScanStatusText));
            }
        }
    }

    /// <summary>
    /// True when the pass was stopped before it completed or failed.
    /// </summary>
    public bool IsOrganizationScanCancelled
    {
        get => _isOrganizationScanCancelled;
        private set
        {
            if (SetProperty(ref _isOrganizationScanCancelled, value))
            {
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(OrganizationScanStatusText));
            }
        }
    }

    // Each transition renders a distinct state; none synthesizes completion.
    public void MarkOrganizationScanFailed()
    {
        // Complete is cleared before Failed is set so the text switches from "Scanned" to the
        // failure wording; completion otherwise wins in both texts.
        IsOrganizationScanPreparing = false;
        IsOrganizationScanActive = false;
        IsOrganizationScanComplete = false;
        IsOrganizationScanCancelled = false;
        IsOrganizationScanFailed = true;
    }

    public void MarkOrganizationScanCancelled()
    {
        // A finished outcome is never downgraded to cancelled, so a late cancel after completion
        // or failure is a no-op.
        if (IsOrganizationScanComplete || IsOrganizationScanFailed)
        {
            return;
        }

        IsOrganizationScanPreparing = false;
        IsOrganizationScanActive = false;
        IsOrganizationScanCancelled = true;
    }

    /// <summary>
    /// Returns to the idle wording, "Active"/"Saved" and "Waiting"/"Not included".
    /// </summary>
    public void ResetOrganizationScanState()
    {
        IsOrganizationScanPreparing = false;
        IsOrganizationScanActive = false;
        IsOrganizationScanComplete = false;
        IsOrganizationScanFailed = false;
        IsOrganizationScanCancelled = false;
    }

    /// <summary>
    /// Order of checks sets precedence: an active scan beats any outcome, then complete, failed,
    /// cancelled, and finally the activity flag.
    /// </summary>
    public string StatusText => IsOrganizationScanActive
        ? (IsOrganizationScanPreparing ? "Preparing" : "Scanning")
        : IsOrganizationScanComplete
            ? "Scanned"
            : IsOrganizationScanFailed
                ? "Scan failed"
                : IsOrganizationScanCancelled
                    ? "Scan cancelled"
                    : IsActive ? "Active" : "Saved";

    /// <summary>
    /// Row-local wording. During an active scan, selected accounts read
    /// "Scanning now" or "Preparing connection"; unselected accounts keep
    /// "Not included". Completion wins over any other wording, and failed and
    /// cancelled outcomes get their own text.
    /// </summary>
    public string OrganizationScanStatusText => IsOrganizationScanComplete
        ? "Scanned"
        : IsOrganizationScanActive
            ? (IsOrganizationScanPreparing ? "Preparing connection" : "Scanning now")
            : IsOrganizationScanFailed
                ? "Scan failed — not completed"
                : IsOrganizationScanCancelled
                    ? "Cancelled — not completed"
                    : IsSelectedForOrganization ? "Waiting" : "Not included";
}
