namespace EmailJanitor.Abstractions;

/// <summary>
/// A user rule: messages containing any of the terms go to the destination (a built-in folder's
/// display name, or a custom folder when DestinationIsCustom).
/// </summary>
public sealed record OrganizationContentRule(
    string RuleId,
    IReadOnlyList<string> MatchTerms,
    string DestinationName,
    bool DestinationIsCustom);
