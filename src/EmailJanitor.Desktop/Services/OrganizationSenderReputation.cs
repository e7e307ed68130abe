namespace EmailJanitor.Desktop.Services;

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
