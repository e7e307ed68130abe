/*
 * Names the uncertain-share note suppression cases, with None as the zero default value.
 */
namespace EmailJanitor.Desktop.Services;

public enum OrganizationUncertainShareNoteSuppression
{
    None,

    CoveredByUncertainCard,

    CoveredByFirewall
}
