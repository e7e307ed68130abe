/*
 * Pairs a destination name with its message count for statistics.
 */
namespace EmailJanitor.Desktop.ViewModels;

public sealed record OrganizationDestinationStatisticViewModel(string Destination, long Count);
