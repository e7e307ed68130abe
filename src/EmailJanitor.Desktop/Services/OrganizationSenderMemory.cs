/*
 * Builds and checks a saved sender rule, which ties one account and sender address plus one
 * subject pattern to one destination. The account and address are hashed with SHA-256, and the
 * subject becomes a fingerprint from OrganizationMessagePattern. The factories compute both
 * fingerprints and throw when the subject yields none. MemoryKey joins the two fingerprints.
 * IsValid checks the fingerprint shape and that the destination fields agree with DestinationKind.
 * Matches recomputes both fingerprints from raw text and compares them exactly.
 */
using System.Security.Cryptography;
using System.Text;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Exact durable owner intent: one mailbox, one normalized sender, one
/// normalized meaningful subject, and one destination.  The subject is reduced
/// to a stable fingerprint before any persistence or diagnostics layer observes
/// it.
/// </summary>
public sealed record OrganizationSenderMemory
{
	public OrganizationSenderMemory(
		string senderFingerprint,
		string subjectPatternFingerprint,
		OrganizationSenderMemoryDestinationKind destinationKind,
		ProFolder? systemFolder,
		string? customFolderName)
	{
		SenderFingerprint = senderFingerprint;
		SubjectPatternFingerprint = subjectPatternFingerprint;
		DestinationKind = destinationKind;
		SystemFolder = systemFolder;
		CustomFolderName = customFolderName;
	}

	// Stored for backwards-compatible readback of pre-exact-intent memories.
	// New writes leave these empty.
	public string ExactFrom { get; init; } = "";
	public string SubjectFragment { get; init; } = "";
	public string ApprovedIntent { get; init; } = "";
	public int ClassifierVersion { get; init; }
	public bool MixedAddress { get; init; }

	public string SenderFingerprint { get; init; }
	public string SubjectPatternFingerprint { get; init; }
	public OrganizationSenderMemoryDestinationKind DestinationKind { get; init; }
	public ProFolder? SystemFolder { get; init; }
	public string? CustomFolderName { get; init; }

	/// <summary>
	/// CreateMemoryKey throws when either fingerprint is not 64 hex characters, so reading this on
	/// an instance with bad fingerprints throws rather than returning a value.
	/// </summary>
	public string MemoryKey => CreateMemoryKey(SenderFingerprint, SubjectPatternFingerprint);

	/// <summary>
	/// A SystemFolder kind with no folder value falls through to "invalid". A CustomFolder kind
	/// with a null name yields just "custom:", because concatenating null adds nothing.
	/// </summary>
	public string DestinationIdentity => DestinationKind switch
	{
		OrganizationSenderMemoryDestinationKind.SystemFolder when SystemFolder is { } folder => $"system:{folder}",
		OrganizationSenderMemoryDestinationKind.Trash => "trash",
		OrganizationSenderMemoryDestinationKind.CustomFolder => "custom:" + CustomFolderName,
		_ => "invalid"
	};

	public bool IsValid
	{
		get
		{
			// Each kind allows only its own destination field. Enum.IsDefined rejects ProFolder
			// values cast from undeclared numbers. A custom name must already be in normalized
			// form, so a name that normalization would change fails the ordinal equality check.
			if (!IsFingerprint(SenderFingerprint) || !IsFingerprint(SubjectPatternFingerprint))
				return false;

			return DestinationKind switch
			{
				OrganizationSenderMemoryDestinationKind.SystemFolder =>
					SystemFolder.HasValue &&
					Enum.IsDefined(typeof(ProFolder), SystemFolder.Value) &&
					string.IsNullOrWhiteSpace(CustomFolderName),
				OrganizationSenderMemoryDestinationKind.Trash =>
					!SystemFolder.HasValue &&
					string.IsNullOrWhiteSpace(CustomFolderName),
				OrganizationSenderMemoryDestinationKind.CustomFolder =>
					!SystemFolder.HasValue &&
					OrganizationFolderNamePolicy.TryNormalizeCustomName(CustomFolderName, out var normalized, out _) &&
					string.Equals(normalized, CustomFolderName, StringComparison.Ordinal),
				_ => false
			};
		}
	}

	/// <summary>
	/// Evaluates identical text only.  No threshold, fuzzy comparison or
	/// embedding is involved.  The account identity is intentionally part of the
	/// boundary.
	/// </summary>
	public bool Matches(string accountId, string senderAddress, string subject)
	{
		// A subject with no pattern fingerprint returns false before any hashing. Blank account or
		// sender input still throws inside CreateSenderFingerprint. The comparisons are ordinal,
		// and Convert.ToHexString produces uppercase hex.
		if (!OrganizationMessagePattern.TryCreateFingerprint(subject,
				out var patternFingerprint))
			return false;

		return string.Equals(
				SenderFingerprint,
				CreateSenderFingerprint(accountId, senderAddress),
				StringComparison.Ordinal) &&
			string.Equals(
				SubjectPatternFingerprint,
				patternFingerprint,
				StringComparison.Ordinal);
	}

	public static OrganizationSenderMemory CreateSystemFolder(
		string accountId,
		string senderAddress,
		string subject,
		ProFolder destinationFolder)
		=> new(
			CreateSenderFingerprint(accountId, senderAddress),
			CreateRequiredSubjectPatternFingerprint(subject),
			OrganizationSenderMemoryDestinationKind.SystemFolder,
			destinationFolder,
			null);

	public static OrganizationSenderMemory CreateTrash(
		string accountId,
		string senderAddress,
		string subject)
		=> new(
			CreateSenderFingerprint(accountId, senderAddress),
			CreateRequiredSubjectPatternFingerprint(subject),
			OrganizationSenderMemoryDestinationKind.Trash,
			null,
			null);

	public static OrganizationSenderMemory CreateCustomFolder(
		string accountId,
		string senderAddress,
		string subject,
		string customFolderName)
	{
		// The normalized name is the one stored, which keeps the CustomFolder equality check in
		// IsValid true for anything built here. The policy's error text becomes the exception
		// message.
		if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(
				customFolderName, out var normalized, out var error))
		{
			throw new ArgumentException(error, nameof(customFolderName));
		}

		return new OrganizationSenderMemory(
			CreateSenderFingerprint(accountId, senderAddress),
			CreateRequiredSubjectPatternFingerprint(subject),
			OrganizationSenderMemoryDestinationKind.CustomFolder,
			null,
			normalized);
	}

	public static bool TryCreateMemoryKey(
		string accountId,
		string senderAddress,
		string subject,
		out string memoryKey)
	{
		// Blank account or sender input throws. Only a subject without a usable pattern produces
		// false and an empty key.
		ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
		ArgumentException.ThrowIfNullOrWhiteSpace(senderAddress);
		if (!OrganizationMessagePattern.TryCreateFingerprint(subject,
				out var subjectPatternFingerprint))
		{
			memoryKey = string.Empty;
			return false;
		}

		memoryKey = CreateMemoryKey(
			CreateSenderFingerprint(accountId, senderAddress),
			subjectPatternFingerprint);
		return true;
	}

	/// <summary>
	/// Durable identities are domain-separated.  Local display identifiers and
	/// addresses never become part of the trusted storage key as cleartext.
	/// </summary>
	public static string CreateSenderFingerprint(
		string accountId,
		string senderAddress)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
		ArgumentException.ThrowIfNullOrWhiteSpace(senderAddress);
		// Trimming and uppercasing make " acct " and "ACCT" hash the same. The newline keeps the
		// account and address apart in the hashed text. SHA-256 gives 32 bytes, which become 64
		// hex characters, exactly the length IsFingerprint demands.
		var canonicalAccountId = accountId.Trim().ToUpperInvariant();
		var canonicalAddress = OrganizationIdentity.NormalizeAddress(senderAddress)
			.ToUpperInvariant();
		var material = canonicalAccountId + "\n" + canonicalAddress;
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
	}

	public static string CreateMemoryKey(
		string senderFingerprint,
		string subjectPatternFingerprint)
	{
		if (!IsFingerprint(senderFingerprint))
			throw new ArgumentException("Sender fingerprint is invalid.", nameof(senderFingerprint));
		if (!IsFingerprint(subjectPatternFingerprint))
			throw new ArgumentException("Subject-pattern fingerprint is invalid.", nameof(subjectPatternFingerprint));

		// Both halves are uppercased, so lowercase and uppercase hex give the same key. The result
		// is always 64 + 1 + 64 = 129 characters.
		return senderFingerprint.ToUpperInvariant()
			+ ':'
			+ subjectPatternFingerprint.ToUpperInvariant();
	}

	public static bool IsMemoryKeyValid(string? memoryKey)
	{
		if (string.IsNullOrWhiteSpace(memoryKey))
			return false;

		// The key is trimmed, and it must contain exactly one colon. The case of the hex digits is
		// not checked, so lowercase keys also pass.
		var parts = memoryKey.Trim().Split(':');
		return parts.Length == 2 &&
			IsFingerprint(parts[0]) &&
			IsFingerprint(parts[1]);
	}

	private static string CreateRequiredSubjectPatternFingerprint(string subject)
	{
		if (!OrganizationMessagePattern.TryCreateFingerprint(subject,
				out var fingerprint))
		{
			throw new ArgumentException(
				"A sender-memory rule requires a meaningful message subject pattern.",
				nameof(subject));
		}

		return fingerprint;
	}

	/// <summary>
	/// Uri.IsHexDigit accepts both upper and lower case, so this checks only length and character
	/// set.
	/// </summary>
	private static bool IsFingerprint(string? fingerprint)
		=> !string.IsNullOrWhiteSpace(fingerprint) &&
			fingerprint.Length == 64 &&
			fingerprint.All(Uri.IsHexDigit);
}
