/*
 * Names the kinds of destination conflict, with None as the default value.
 */
namespace EmailJanitor.Desktop.Services;

public enum OrganizationDestinationConflictKind
{
    None,

    SavedChoice,

    SavedFolderMissing,

    SavedChoicesDisagree
}
