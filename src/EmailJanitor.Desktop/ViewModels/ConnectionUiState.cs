/*
 * Names the states of the connection screen, with Ready as the default value.
 */
namespace EmailJanitor.Desktop.ViewModels;

public enum ConnectionUiState
{
    Ready,
    Connecting,
    Connected,
    Error
}
