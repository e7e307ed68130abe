/*
 * Names the states of the license screen, with Ready as the default value.
 */
namespace EmailJanitor.Desktop.ViewModels;

public enum LicenseUiState
{
    Ready,
    Activating,
    Active,
    Error
}
