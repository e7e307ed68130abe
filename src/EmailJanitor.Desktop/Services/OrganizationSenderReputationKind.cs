/*
 * Names the sender reputation kinds, with None as the default zero value.
 */
namespace EmailJanitor.Desktop.Services;

public enum OrganizationSenderReputationKind
{
    None,
    KnownCompany,
    PreviouslyFiled
}
