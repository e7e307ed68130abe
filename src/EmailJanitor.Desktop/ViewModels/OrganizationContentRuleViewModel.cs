/*
 * Adapts a content rule for list display, formatting its match terms and destination as visible
 * text and as an accessible name.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class OrganizationContentRuleViewModel
{
    public OrganizationContentRuleViewModel(OrganizationContentRule rule) =>
        Rule = rule ?? throw new ArgumentNullException(nameof(rule));

    public OrganizationContentRule Rule { get; }
    public string RuleId => Rule.RuleId;
    /// <summary>
    /// Each term is wrapped in curly quotes, so terms a and b show as “a” · “b”.
    /// </summary>
    public string MatchDisplay => string.Join(" · ", Rule.MatchTerms.Select(term => "“" + term + "”"));
    public string DestinationDisplay => Rule.DestinationName;
    public string AccessibilityName =>
        "Content rule " + string.Join(", ", Rule.MatchTerms) + " to " + Rule.DestinationName;
}
