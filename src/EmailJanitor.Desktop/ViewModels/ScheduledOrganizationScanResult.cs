/*
 * Names the outcomes of a scheduled organization scan, with NotDue as the default value.
 */
namespace EmailJanitor.Desktop.ViewModels;

public enum ScheduledOrganizationScanResult
{
    NotDue,
    NotEligible,
    Deferred,
    ReviewReady,
    NoReviewNeeded,
    Failed,
    AuthorizedMovesAndReviewReady,
    AuthorizedMovesCompleted
}
