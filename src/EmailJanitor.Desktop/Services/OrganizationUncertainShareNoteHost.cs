/*
 * Names the lines that can host an uncertain-share note, with SavedRulesLine as the default value.
 */
namespace EmailJanitor.Desktop.Services;

public enum OrganizationUncertainShareNoteHost
{
    SavedRulesLine,

    SetByYouLine,

    OwnLine
}
