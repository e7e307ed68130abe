#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Builds provider move requests only from already-authorized scheduled
/// candidates. This type never examines provider state and never initiates a
/// move: failure suppression, missing scope, or an ineligible unknown sender
/// simply produces no request.
/// </summary>
public static class ScheduledAuthorizedMovePlanner
{
    public static IReadOnlyList<OrganizationMoveRequest> CreateAuthorizedRequests(
        IEnumerable<OrganizationCandidateViewModel> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Every condition must hold; any one failing drops the candidate with no request and no
        // error, and an empty input yields an empty array.
        return candidates
            .Where(candidate => candidate.WasSenderMemoryApplied
                && candidate.IsSelected
                && candidate.SelectedDestination == candidate.InitialDestination
                && candidate.Candidate.ClassificationStep is >= 1 and <= 13
                && !candidate.Candidate.IsMixedSender
                && !candidate.Candidate.DmarcFailed
                && !candidate.Candidate.BodyInspectionFailed
                && !candidate.Candidate.WasMemoryFill)
            .Select(candidate => candidate.SelectedDestination.CreateMoveRequest(
                candidate.Candidate,
                candidate.Candidate.IsSupplementalSource))
            .ToArray();
    }
}
