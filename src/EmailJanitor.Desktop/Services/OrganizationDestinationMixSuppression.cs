/*
 * Names the destination-mix suppression cases, with None as the zero default value.
 */
namespace EmailJanitor.Desktop.Services;

public enum OrganizationDestinationMixSuppression
{
    None,

    CoveredByFirewall,

    CoveredByUnsureAdvisory
}
