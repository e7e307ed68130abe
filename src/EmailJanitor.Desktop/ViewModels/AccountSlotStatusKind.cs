/*
 * Names the six statuses of an account slot, with Idle as the default value.
 */
namespace EmailJanitor.Desktop.ViewModels;

public enum AccountSlotStatusKind
{
    Idle,
    Ready,
    Connecting,
    Connected,
    Failed,
    Skipped
}
