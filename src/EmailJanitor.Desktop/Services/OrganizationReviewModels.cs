/*
 * Two positional records: an item's destination with trash, selection, protection, advertising and
 * low-confidence flags, and a finding pairing an anomaly kind with a message.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

public sealed record OrganizationAnomalyItem(
    string DestinationName,
    bool IsTrashDestination,
    bool IsSelected,
    bool IsProtected,
    bool IsAdvertising,
    bool IsLowConfidence);

public sealed record OrganizationAnomalyFinding(OrganizationAnomalyKind Kind, string Message);
