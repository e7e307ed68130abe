namespace EmailJanitor.Abstractions;

/// <summary>
/// Checks, activates and deactivates the Pro registration on this machine.
/// </summary>
public interface IProLicenseService
{
    /// <summary>
    /// Re-reads and checks the stored activation every time; anything missing or failed gives an
    /// invalid status.
    /// </summary>
    Task<ProLicenseStatus> GetStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Validates the key and binds it to this machine. An invalid status says why and nothing is
    /// stored.
    /// </summary>
    Task<ProLicenseStatus> ActivateAsync(string registrationKey, CancellationToken cancellationToken);

    /// <summary>
    /// Marks the stored activation deactivated.
    /// </summary>
    Task DeactivateAsync(CancellationToken cancellationToken);
}
