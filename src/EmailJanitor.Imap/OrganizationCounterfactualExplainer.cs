/*
 * Builds the explanation by checking the candidate's flags in a fixed order and adding one
 * sentence for each that applies: content rule, remembered sender, filing-history fill or
 * uncertain step, contact protection, and last the classifier's own suggestion. The sentences are
 * joined with single spaces, so the text always reads in that order and is empty when no check
 * applies.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Imap;

/// <summary>
/// Says in plain words what decided a review row's starting folder and what would have happened
/// without it. The same candidate always gives the same text; a plain classifier suggestion gives
/// an empty text.
/// </summary>
public static class OrganizationCounterfactualExplainer
{
    public static string Explain(
        OrganizationCandidate candidate,
        bool wasSenderMemoryApplied,
        bool initialDestinationIsClassifierSuggestion)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        var sentences = new List<string>();
        // Trash outranks a proposed folder, so a Trash recommendation that also carries a folder
        // still reads "Trash". With neither, the text is empty, and the closing sentence is then
        // left out.
        var suggestion = candidate.IsTrashRecommendation
            ? "Trash"
            : candidate.ProposedFolder is { } folder ? ProFolderNames.GetDisplayName(folder) : string.Empty;

        if (candidate.WasContentRuleApplied)
        {
            // A blank or whitespace destination name falls back to "this folder", so the sentence
            // never shows an empty name.
            var destination = string.IsNullOrWhiteSpace(candidate.ContentRuleDestinationName)
                ? "this folder"
                : candidate.ContentRuleDestinationName;
            sentences.Add(string.IsNullOrWhiteSpace(candidate.ContentRuleMatch)
                ? $"Your content rule chose {destination}; without it, the built-in checks would have chosen the folder."
                : $"Your content rule for \"{candidate.ContentRuleMatch}\" chose {destination}; without it, the built-in checks would have chosen the folder.");
        }

        if (wasSenderMemoryApplied)
        {
            sentences.Add("You chose to remember this exact sender's folder; without that choice, this email would wait for your review like any other suggestion.");
        }

        if (candidate.WasMemoryFill)
        {
            sentences.Add(candidate.ClassificationStep == OrganizationMessageClassifier.UncertainStep
                ? "The built-in checks were not sure about this email, so the folder comes from emails you filed before; without them it would have been left as an uncertain suggestion."
                : "The folder comes from emails you filed before; without them the built-in checks would have chosen the folder.");
        }
        else if (candidate.ClassificationStep == OrganizationMessageClassifier.UncertainStep && !candidate.WasContentRuleApplied)
        {
            sentences.Add("No rule matched this email clearly, so the suggestion is a cautious one. Check the folder before approving.");
        }

        if (candidate.WasContactProtected)
        {
            sentences.Add("You have written to this sender, so the email is protected; without that, it could have been suggested for Trash.");
        }

        // The classifier's suggestion is named only when the starting folder differs from it and
        // neither a content rule nor a memory fill replaced it. Remembered-sender rows still get
        // this sentence.
        if (!initialDestinationIsClassifierSuggestion && !candidate.WasContentRuleApplied && !candidate.WasMemoryFill && suggestion.Length > 0)
        {
            sentences.Add($"The built-in checks suggested {suggestion}.");
        }

        return string.Join(" ", sentences);
    }
}
