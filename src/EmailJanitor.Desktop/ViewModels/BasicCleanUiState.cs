/*
 * Names the states of the basic clean screen, with Ready as the default value.
 */
namespace EmailJanitor.Desktop.ViewModels;

public enum BasicCleanUiState
{
    Ready,
    Scanning,
    Review,
    Empty,
    Moving,
    Completed,
    Error
}
