/*
 * Names the tones a connection message can take, with Neutral as the default value.
 */
namespace EmailJanitor.Desktop.ViewModels;

public enum ConnectionMessageTone
{
    Neutral,
    Progress,
    Success,
    Error
}
