/*
 * Names the kinds of anomaly that the organization code distinguishes, four in all.
 */
namespace EmailJanitor.Desktop.Services;

public enum OrganizationAnomalyKind
{
    LargeVolume,
    DestinationShift,
    AdvertisingSpike,
    LowConfidence
}
