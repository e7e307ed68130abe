/*
 * Names the states of the organization screen, with Ready as the default value.
 */
namespace EmailJanitor.Desktop.ViewModels;

public enum OrganizationUiState
{
    Ready,
    Scanning,
    Review,
    Empty,
    Moving,
    Completed,
    Error
}
