/*
 * Values start at 1, so the default zero matches no named destination kind.
 */
namespace EmailJanitor.Desktop.Services;

public enum OrganizationSenderMemoryDestinationKind
{
    SystemFolder = 1,
    Trash = 2,
    CustomFolder = 3
}
