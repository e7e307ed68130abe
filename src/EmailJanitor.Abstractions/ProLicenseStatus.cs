/*
 * Describes the result of a Pro licence check as an immutable record, with a ready-made Missing
 * value for a key never activated, plus enums for why a check failed and whether integrity was
 * checked.
 */
namespace EmailJanitor.Abstractions;

/// <summary>
/// Result of a Pro licence check. Anything but a valid status keeps the app in the Basic edition.
/// </summary>
public sealed record ProLicenseStatus(
    bool IsValid,
    string Edition,
    DateOnly? ExpiresOn,
    string KeyFingerprint,
    DateOnly? UpdateCoverageExpiresOn,
    string MaskedKey)
{
    /// <summary>
    /// Missing carries no expiry, fingerprint or key, and sets FailureKind to NotActivated through
    /// its init accessor.
    /// </summary>
    public static ProLicenseStatus Missing { get; } = new(
        IsValid: false,
        Edition: "Basic",
        ExpiresOn: null,
        KeyFingerprint: string.Empty,
        UpdateCoverageExpiresOn: null,
        MaskedKey: string.Empty)
    {
        FailureKind = ProLicenseFailureKind.NotActivated
    };

    /// <summary>
    /// Left unset, this is None, the enum's zero member.
    /// </summary>
    public ProLicenseFailureKind FailureKind { get; init; }

    public DateOnly? ActivatedOn { get; init; }

    public bool IsMachineBound { get; init; }

    /// <summary>
    /// Left unset, this is NotChecked, the enum's zero member.
    /// </summary>
    public ProLicenseIntegrityState IntegrityState { get; init; }
}

public enum ProLicenseFailureKind
{
    None,
    NotActivated,
    InvalidKey,
    Deactivated,
    Revoked,
    SignatureInvalid,
    MachineMismatch,
    IntegrityFailed
}

public enum ProLicenseIntegrityState
{
    NotChecked,
    Verified,
    Failed
}
