/*
 * Turns the state of the Basic and Pro scan view models into dashboard card text and a short table
 * of recent findings, using the isPro delegate to choose which source to show. The constructor
 * subscribes to property and collection changes on both sources. Bursts of those changes are
 * merged into one Refresh queued on the dispatcher. Scan-state transitions are tracked per source
 * to stamp when a scan finished. Refresh rewrites every card field, then raises one all-properties
 * change notification so bindings reread everything, including the IsPro-dependent text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// A real dashboard: last run time, the honest totals and a small table of
/// what the most recent scan found - all drawn from the scans the user has run.
/// Numbers with no underlying data are shown as zero rather than made up.
/// </summary>
public sealed class DashboardViewModel : ObservableObject
{
    private readonly BasicCleanViewModel _basic;
    private readonly OrganizationViewModel _organization;
    private readonly Func<bool> _isPro;
    /// <summary>
    /// Null until a scan of that source goes from scanning to not scanning with ScannedCount above
    /// zero. Stamps are kept only in memory for this instance.
    /// </summary>
    private DateTimeOffset? _basicScanCompletedAt;
    private DateTimeOffset? _organizationScanCompletedAt;
    /// <summary>
    /// IsScanning as it was at the previous State change, so the next State change can detect the
    /// end of a scan.
    /// </summary>
    private bool _basicWasScanning;
    private bool _organizationWasScanning;
    /// <summary>
    /// Dispatcher of the constructing thread. Dispatcher.FromThread returns null when that thread
    /// has none, and RequestRefresh then refreshes inline.
    /// </summary>
    private readonly Dispatcher? _dispatcher;
    /// <summary>
    /// True while a background refresh is queued, so further change events add no second one.
    /// </summary>
    private bool _refreshPending;

    public DashboardViewModel(BasicCleanViewModel basic,
                              OrganizationViewModel organization,
                              Func<bool> isPro)
    {
        _basic = basic ?? throw new ArgumentNullException(nameof(basic));
        _organization = organization ?? throw new ArgumentNullException(nameof(organization));
        _isPro = isPro ?? throw new ArgumentNullException(nameof(isPro));

        RecentFindings = new ObservableCollection<DashboardFinding>();
        // Captured before any subscription, so the first change event already sees the dispatcher.
        _dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);

        // Property changes are filtered by name in OnSourcePropertyChanged, while every collection
        // change requests a refresh.
        _basic.PropertyChanged += OnSourcePropertyChanged;
        _organization.PropertyChanged += OnSourcePropertyChanged;
        _basic.Candidates.CollectionChanged += OnSourceCollectionChanged;
        _organization.Candidates.CollectionChanged += OnSourceCollectionChanged;
        _organization.LifetimeDestinationStatistics.CollectionChanged += OnSourceCollectionChanged;

        // Runs synchronously so the cards hold real values before any binding reads them.
        Refresh();
    }

    /// <summary>
    /// Which summary the dashboard shows. Driven by the setting that gates Pro features.
    /// </summary>
    public bool IsPro => _isPro();

    public ObservableCollection<DashboardFinding> RecentFindings { get; }

    /// <summary>
    /// Gets no notification of its own; it is reread through the all-properties notification that
    /// Refresh raises.
    /// </summary>
    public bool HasRecentFindings => RecentFindings.Count > 0;

    /// <summary>
    /// Subtitle under the "Dashboard" heading.
    /// </summary>
    public string Subtitle => IsPro
        ? "Overview of what your last Pro scan found. Nothing moves until you approve it in Inbox Cleanup."
        : "Overview of what your last Basic scan found. Nothing moves until you approve it in Inbox Cleanup.";

    /// <summary>
    /// Header for the table's sender column.
    /// </summary>
    public string FindingsColumnTitle => IsPro ? "Sender / Merchant" : "Sender";

    /// <summary>
    /// Empty-state copy. When no scan has run yet, tell the reader what will fill
    /// this in rather than leaving a blank grid.
    /// </summary>
    public string EmptyFindingsTitle => "No findings yet";

    public string EmptyFindingsDetail => IsPro
        ? "Connect an account and run a scan from Inbox Cleanup. Bills, receipts and subscriptions the scan proposes appear here for review."
        : "Connect an account and run a scan from Inbox Cleanup. Junk the scan finds appears here for review.";

    // Card content.
    public string ScannedValue { get; private set; } = "0";
    public string ScannedCaption { get; private set; } = "emails";
    public string ScannedFootnote { get; private set; } = string.Empty;

    public string SecondCardTitle { get; private set; } = string.Empty;
    public string SecondCardValue { get; private set; } = "0";
    public string SecondCardCaption { get; private set; } = string.Empty;
    public string SecondCardFootnote { get; private set; } = string.Empty;

    public string ThirdCardTitle { get; private set; } = string.Empty;
    public string ThirdCardValue { get; private set; } = "0";
    public string ThirdCardCaption { get; private set; } = string.Empty;
    public string ThirdCardFootnote { get; private set; } = string.Empty;

    /// <summary>
    /// When the last scan completed, or "No scan yet" until something has been scanned.
    /// </summary>
    public string LastScanText { get; private set; } = "No scan yet";

    /// <summary>
    /// Reads IsPro once and fills every card field from that source only. The other source's values
    /// are ignored until the flag flips and something triggers another refresh.
    /// </summary>
    public void Refresh()
    {
        var now = DateTimeOffset.Now;

        if (IsPro)
        {
            var proFindings = _organization.Candidates
                .Select(ToInput)
                .ToList();

            // Snapshot taken once, so each Lifetime call below sums over the same list.
            var lifetimeSnapshot = _organization.LifetimeDestinationStatistics.ToList();

            // Sums every entry whose destination matches case-insensitively, so entries "Bills" 3
            // and "bills" 2 give 5.
            long Lifetime(string name) =>
                lifetimeSnapshot.Where(item =>
                        string.Equals(item.Destination, name, StringComparison.OrdinalIgnoreCase))
                    .Sum(item => item.Count);

            ScannedValue = DashboardSummary.FormatCount(_organization.ScannedCount);
            ScannedCaption = "emails scanned";
            ScannedFootnote = _organization.HasLifetimeStatistics
                ? DashboardSummary.FormatCount(_organization.LifetimeOrganizedCount) + " organized all-time"
                : string.Empty;

            SecondCardTitle = "Bills & Receipts";
            SecondCardValue = DashboardSummary.FormatCount(DashboardSummary.CountWhere(proFindings, DashboardSummary.IsBillOrReceipt));
            SecondCardCaption = "found in this scan";
            // Bills and Receipts are added together. The footnote stays empty when the sum is 0,
            // so no "0 filed" text appears.
            var billsAndReceipts = Lifetime("Bills") + Lifetime("Receipts");
            SecondCardFootnote = billsAndReceipts > 0
                ? DashboardSummary.FormatCount(billsAndReceipts) + " filed all-time"
                : string.Empty;

            ThirdCardTitle = "Subscriptions";
            ThirdCardValue = DashboardSummary.FormatCount(DashboardSummary.CountWhere(proFindings, DashboardSummary.IsSubscription));
            ThirdCardCaption = "detected in this scan";
            var subscriptions = Lifetime("Subscriptions");
            ThirdCardFootnote = subscriptions > 0
                ? DashboardSummary.FormatCount(subscriptions) + " filed all-time"
                : string.Empty;

            // Keeps only findings whose label counts as a bill, receipt or subscription, capped at
            // MaxRecentFindings.
            ReplaceFindings(DashboardSummary.BuildRecentFindings(proFindings, label =>
                    DashboardSummary.IsBillOrReceipt(label) || DashboardSummary.IsSubscription(label), DashboardSummary.MaxRecentFindings, null));

            // Falls back in order: this session's completion stamp, then the stored lifetime text,
            // then "No scan yet".
            LastScanText = _organizationScanCompletedAt is not null
                ? DashboardSummary.FormatLastScan(_organizationScanCompletedAt, now)
                : _organization.HasLifetimeStatistics
                    ? _organization.LifetimeLastRunText
                    : "No scan yet";
        }
        else
        {
            var basicFindings = _basic.Candidates
                .Select(ToInput)
                .ToList();

            ScannedValue = DashboardSummary.FormatCount(_basic.ScannedCount);
            ScannedCaption = "emails scanned";
            ScannedFootnote = _basic.MovedCount > 0
                ? DashboardSummary.FormatCount(_basic.MovedCount) + " moved to Trash after you confirmed"
                : string.Empty;

            SecondCardTitle = "Junk found";
            SecondCardValue = DashboardSummary.FormatCount(_basic.Candidates.Count);
            SecondCardCaption = "waiting for your review";
            // The selection count only shows while the Basic view is in review and something is
            // selected.
            SecondCardFootnote = _basic.SelectedCount > 0 && _basic.IsReview
                ? DashboardSummary.FormatCount(_basic.SelectedCount) + " selected"
                : string.Empty;

            ThirdCardTitle = "Protected";
            ThirdCardValue = DashboardSummary.FormatCount(_basic.ProtectedCount);
            ThirdCardCaption = "kept safe (people you email)";
            ThirdCardFootnote = string.Empty;

            // No label filter in Basic mode, so every junk candidate is eligible for the table.
            ReplaceFindings(DashboardSummary.BuildRecentFindings(basicFindings, null, DashboardSummary.MaxRecentFindings, null));

            // The stamp may be null here, and FormatLastScan receives it unchanged.
            LastScanText = DashboardSummary.FormatLastScan(_basicScanCompletedAt, now);
        }

        // The card properties have private setters that raise nothing. An empty property name
        // tells WPF bindings that all properties changed.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Basic candidates have no amount or due date, so those are null and AutoPay is false.
    /// </summary>
    private static DashboardFindingInput ToInput(BasicJunkCandidateViewModel candidate) => new(
        candidate.SenderName,
        candidate.SenderAddress,
        candidate.CategoryDisplay,
        candidate.ReceivedAt,
        null,
        null,
        false);

    private static DashboardFindingInput ToInput(OrganizationCandidateViewModel candidate) => new(
        candidate.SenderName,
        candidate.SenderAddress,
        candidate.InitialDestination.DisplayName,
        candidate.Candidate.ReceivedAt,
        candidate.Candidate.Amount,
        candidate.Candidate.DueDate,
        candidate.Candidate.AutoPay);

    /// <summary>
    /// Clear plus one Add per finding keeps the same collection instance bound to the table,
    /// replacing its contents in place.
    /// </summary>
    private void ReplaceFindings(IReadOnlyList<DashboardFinding> findings)
    {
        RecentFindings.Clear();
        foreach (var finding in findings)
        {
            RecentFindings.Add(finding);
        }
    }

    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        RequestRefresh();

    /// <summary>
    /// Without a dispatcher each request refreshes immediately, with no coalescing.
    /// </summary>
    private void RequestRefresh()
    {
        // No dispatcher - refresh on the spot rather than drop the request.
        if (_dispatcher is null)
        {
            Refresh();
            return;
        }

        // A refresh is already queued, and it will read the latest source state when it runs, so
        // this request adds nothing.
        if (_refreshPending)
        {
            return;
        }

        _refreshPending = true;
        // Background priority runs after pending data-binding and render work, so a burst of
        // change events within one pass yields one Refresh.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Cleared before Refresh, so a change arriving during or after this pass queues a
            // fresh one instead of being dropped.
            _refreshPending = false;
            Refresh();
        }));
    }

    private void OnSourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Track scan-completion transitions for the "Last scan" stamp.
        if (sender == _basic && e.PropertyName == nameof(BasicCleanViewModel.State))
        {
            // For example, a State change with IsScanning true sets the flag; a later State change
            // with IsScanning false and ScannedCount 40 stamps the time. A scan that ends with
            // nothing scanned leaves the earlier stamp.
            if (_basicWasScanning && !_basic.IsScanning && _basic.ScannedCount > 0)
            {
                _basicScanCompletedAt = DateTimeOffset.Now;
            }
            _basicWasScanning = _basic.IsScanning;
        }
        else if (sender == _organization && e.PropertyName == nameof(OrganizationViewModel.State))
        {
            if (_organizationWasScanning && !_organization.IsScanning && _organization.ScannedCount > 0)
            {
                _organizationScanCompletedAt = DateTimeOffset.Now;
            }
            _organizationWasScanning = _organization.IsScanning;
        }

        // Matches on the plain property name regardless of sender, so "State" from either source
        // triggers a refresh. Names not listed, such as other source properties, are ignored.
        if (e.PropertyName is nameof(BasicCleanViewModel.State)
            or nameof(BasicCleanViewModel.ScannedCount)
            or nameof(BasicCleanViewModel.ProtectedCount)
            or nameof(BasicCleanViewModel.MovedCount)
            or nameof(BasicCleanViewModel.SelectedCount)
            or nameof(OrganizationViewModel.HasLifetimeStatistics)
            or nameof(OrganizationViewModel.LifetimeOrganizedCount))
        {
            RequestRefresh();
        }
    }
}
