namespace EmailJanitor.Desktop.Services;

public enum OrganizationSenderReputationKind
{
	/// <summary>
	/// Zero is None, so a default value of this enum shows no indicator.
	/// </summary>
	None = 0,
	ConsistentSender = 1,
	UnusualRetentionSender = 2,
	InconsistentSender = 3
}

/// <summary>
/// Subdued mailbox context.  Highlighted values are counts of local history,
/// not a calculated safety guarantee.
/// </summary>
public sealed record OrganizationSenderReputation(
	OrganizationSenderReputationKind Kind,
	string Label,
	string Detail)
{
	/// <summary>
	/// Shared empty instance whose Kind is None, so HasIndicator is false and the label and detail
	/// stay blank.
	/// </summary>
	public static OrganizationSenderReputation None { get; } = new(
		OrganizationSenderReputationKind.None,
		string.Empty,
		string.Empty);

	public bool HasIndicator => Kind != OrganizationSenderReputationKind.None;
}
