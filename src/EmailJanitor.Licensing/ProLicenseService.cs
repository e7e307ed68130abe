/*
 * Decides the Pro status from a registration key and a signed activation envelope, which are
 * stored as text files in a per-user local data folder. GetStatusAsync runs its checks in a fixed
 * order and returns the first failure: both files present, envelope signature, key validity and
 * matching key fingerprint, deactivation, optional revocation list, machine fingerprint, then the
 * optional integrity manifest beside the app. ActivateAsync validates the key and carries over the
 * reactivation count from a stored envelope for the same key. It then writes the envelope, then
 * the key, and ends by calling GetStatusAsync. DeactivateAsync rewrites the envelope with its
 * deactivated flag set. One single-slot semaphore serializes all three, so their file reads and
 * writes never interleave.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Licensing;

/// <summary>
/// Keeps the Pro registration on this machine: the key and its signed activation envelope under the
/// app's AppData folder, checked again on every status request.
/// </summary>
public sealed class ProLicenseService : IProLicenseService
{
    private const string KeyFileName = "pro-registration.key";
    private const string ActivationFileName = "pro-activation.json";
    /// <summary>
    /// The revocation list is read from the store directory, while the integrity manifest is read
    /// from the application directory.
    /// </summary>
    private const string RevocationFileName = "pro-revocations.json";
    private const string IntegrityFileName = "license-integrity.json";
    /// <summary>
    /// A fresh activation, or one for a key other than the stored envelope's, starts at 2. The
    /// count then drops at each machine change: 2, then 1, then 0, and the next change fails as
    /// MachineMismatch.
    /// </summary>
    private const int InitialReactivations = 2;

    private readonly string _storeDirectory;
    private readonly string _applicationDirectory;
    /// <summary>
    /// SemaphoreSlim is not reentrant, so no method calls another gated method while it holds the
    /// gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProLicenseService(string? storeDirectory = null, string? applicationDirectory = null)
    {
        _storeDirectory = storeDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor");
        // The integrity manifest and the files it lists are looked up in this directory.
        _applicationDirectory = applicationDirectory ?? AppContext.BaseDirectory;
    }

    public async Task<ProLicenseStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var key = await ReadAsync(KeyFileName, cancellationToken).ConfigureAwait(false);
            var document = await ReadAsync(ActivationFileName, cancellationToken).ConfigureAwait(false);
            // A file that is absent or unreadable reads as null here, so either case gives the
            // plain Missing status.
            if (key is null || document is null)
            {
                return ProLicenseStatus.Missing;
            }

            // The signature is checked before the key, so an envelope that fails to verify reports
            // SignatureInvalid even when the key itself is valid.
            if (!LicenseActivationEnvelopeCodec.TryReadSignedDocument(document, out var envelope))
            {
                return Invalid(ProLicenseFailureKind.SignatureInvalid);
            }

            var today = DateOnly.FromDateTime(DateTime.Now);
            // The key must validate against today's local date and must match the fingerprint
            // sealed in the envelope. Replacing the key file with another valid key therefore
            // fails as InvalidKey.
            if (!ProRegistrationKeyCodec.TryValidate(key, today, out var keyStatus) ||
                !string.Equals(envelope.KeyFingerprint, keyStatus.KeyFingerprint, StringComparison.Ordinal))
            {
                return Invalid(ProLicenseFailureKind.InvalidKey);
            }

            if (envelope.IsDeactivated)
            {
                return Invalid(ProLicenseFailureKind.Deactivated, keyStatus);
            }

            var revocation = await CheckRevocationAsync(keyStatus.KeyFingerprint, cancellationToken).ConfigureAwait(false);
            if (revocation != ProLicenseFailureKind.None)
            {
                return Invalid(revocation, keyStatus);
            }

            // Another machine: the key has to be entered again there, which uses one of the
            // remaining reactivations (ActivateAsync).
            if (!string.Equals(envelope.MachineFingerprint, CreateMachineFingerprint(GetMachineComponents()), StringComparison.Ordinal))
            {
                return Invalid(ProLicenseFailureKind.MachineMismatch, keyStatus);
            }

            // Only Failed rejects the license; NotChecked and Verified both pass and are reported
            // in IntegrityState. The IntegrityState is set through the with expression because
            // Invalid starts from Missing.
            var integrity = await CheckIntegrityAsync(cancellationToken).ConfigureAwait(false);
            if (integrity == ProLicenseIntegrityState.Failed)
            {
                return Invalid(ProLicenseFailureKind.IntegrityFailed, keyStatus) with { IntegrityState = integrity };
            }

            return keyStatus with
            {
                FailureKind = ProLicenseFailureKind.None,
                ActivatedOn = envelope.ActivatedOn,
                IsMachineBound = true,
                IntegrityState = integrity
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ProLicenseStatus> ActivateAsync(string registrationKey, CancellationToken cancellationToken)
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        // A null key is validated as an empty string, before the gate is taken, so an invalid key
        // costs no wait.
        if (!ProRegistrationKeyCodec.TryValidate(registrationKey ?? string.Empty, today, out var keyStatus))
        {
            return Invalid(ProLicenseFailureKind.InvalidKey);
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Revocation is checked before anything is written, so a revoked key leaves the
            // existing files untouched.
            var revocation = await CheckRevocationAsync(keyStatus.KeyFingerprint, cancellationToken).ConfigureAwait(false);
            if (revocation != ProLicenseFailureKind.None)
            {
                return Invalid(revocation, keyStatus);
            }

            var components = GetMachineComponents();
            var machineFingerprint = CreateMachineFingerprint(components);
            var reactivationsRemaining = InitialReactivations;
            var previous = await ReadAsync(ActivationFileName, cancellationToken).ConfigureAwait(false);
            // An envelope that is missing, fails to verify, or belongs to another key resets the
            // count to InitialReactivations.
            if (previous is not null &&
                LicenseActivationEnvelopeCodec.TryReadSignedDocument(previous, out var stored) &&
                string.Equals(stored.KeyFingerprint, keyStatus.KeyFingerprint, StringComparison.Ordinal))
            {
                // The same key again keeps its count; on another machine it uses one reactivation.
                reactivationsRemaining = stored.ReactivationsRemaining;
                if (!string.Equals(stored.MachineFingerprint, machineFingerprint, StringComparison.Ordinal))
                {
                    if (reactivationsRemaining <= 0)
                    {
                        return Invalid(ProLicenseFailureKind.MachineMismatch, keyStatus);
                    }

                    reactivationsRemaining--;
                }
            }

            var envelope = new LicenseActivationEnvelope(
                keyStatus.KeyFingerprint,
                today,
                DateTimeOffset.UtcNow,
                machineFingerprint,
                components,
                reactivationsRemaining,
                IsDeactivated: false);
            // The envelope is written before the key. If the key write then fails, the old key no
            // longer matches the new envelope's fingerprint, and status reports InvalidKey.
            await WriteAsync(
                ActivationFileName,
                LicenseActivationEnvelopeCodec.CreateSignedDocument(envelope),
                cancellationToken).ConfigureAwait(false);
            await WriteAsync(KeyFileName, ProRegistrationKeyCodec.Normalize(registrationKey!), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // The gate is released first, because GetStatusAsync takes it itself. The result therefore
        // re-reads the new files and includes the machine and integrity checks.
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeactivateAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(ActivationFileName, cancellationToken).ConfigureAwait(false);
            // With no readable envelope, or one already deactivated, the method returns without
            // writing or throwing. Both files are kept, so later status reads report Deactivated.
            if (document is null ||
                !LicenseActivationEnvelopeCodec.TryReadSignedDocument(document, out var envelope) ||
                envelope.IsDeactivated)
            {
                return;
            }

            await WriteAsync(
                ActivationFileName,
                LicenseActivationEnvelopeCodec.CreateSignedDocument(envelope with { IsDeactivated = true }),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The invalid status keeps the key fingerprint and masked key when the key was validated, and
    /// uses empty strings otherwise.
    /// </summary>
    private static ProLicenseStatus Invalid(ProLicenseFailureKind failureKind, ProLicenseStatus? keyStatus = null)
        => ProLicenseStatus.Missing with
        {
            KeyFingerprint = keyStatus?.KeyFingerprint ?? string.Empty,
            MaskedKey = keyStatus?.MaskedKey ?? string.Empty,
            FailureKind = failureKind
        };

    /// <summary>
    /// A revocation list is optional; one that is present must verify, and a listed key fails.
    /// </summary>
    private async Task<ProLicenseFailureKind> CheckRevocationAsync(string keyFingerprint, CancellationToken cancellationToken)
    {
        var document = await ReadAsync(RevocationFileName, cancellationToken).ConfigureAwait(false);
        if (document is null)
        {
            return ProLicenseFailureKind.None;
        }

        // A list that is present but fails to verify yields SignatureInvalid rather than being
        // ignored.
        if (!LicenseRevocationListCodec.TryReadSignedDocument(document, out var snapshot))
        {
            return ProLicenseFailureKind.SignatureInvalid;
        }

        return snapshot.IsRevoked(keyFingerprint) ? ProLicenseFailureKind.Revoked : ProLicenseFailureKind.None;
    }

    /// <summary>
    /// Checks the files named by the integrity manifest that ships beside the app, where there is
    /// one.
    /// </summary>
    private async Task<ProLicenseIntegrityState> CheckIntegrityAsync(CancellationToken cancellationToken)
    {
        var manifestPath = Path.Combine(_applicationDirectory, IntegrityFileName);
        if (!File.Exists(manifestPath))
        {
            return ProLicenseIntegrityState.NotChecked;
        }

        var document = await File.ReadAllTextAsync(manifestPath, cancellationToken).ConfigureAwait(false);
        // A manifest that fails to verify counts as Failed, not NotChecked.
        if (!LicenseIntegrityManifestCodec.TryReadSignedDocument(document, out var manifest))
        {
            return ProLicenseIntegrityState.Failed;
        }

        // Each listed file must exist and its SHA-256 must match, and the first miss returns
        // Failed. An empty list gives Verified.
        foreach (var entry in manifest.Files)
        {
            var path = Path.Combine(_applicationDirectory, entry.FileName);
            if (!File.Exists(path))
            {
                return ProLicenseIntegrityState.Failed;
            }

            await using var stream = File.OpenRead(path);
            // Convert.ToHexString yields upper-case hex, and the comparison ignores case, so the
            // manifest may use either.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return ProLicenseIntegrityState.Failed;
            }
        }

        return ProLicenseIntegrityState.Verified;
    }

    /// <summary>
    /// Hashes of this machine's identifiers; only the hashes are stored.
    /// </summary>
    private static IReadOnlyList<MachineBindingComponent> GetMachineComponents() =>
    [
        new("host", HashComponent(Environment.MachineName)),
        new("os", HashComponent(RuntimeInformation.OSDescription)),
        new("cpu", HashComponent($"{RuntimeInformation.OSArchitecture}/{Environment.ProcessorCount}"))
    ];

    /// <summary>
    /// Trimming and upper-casing make case or whitespace variants hash alike. Only the first 8
    /// bytes are kept, giving 16 hex characters.
    /// </summary>
    private static string HashComponent(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToUpperInvariant())), 0, 8);

    private static string CreateMachineFingerprint(IEnumerable<MachineBindingComponent> components)
    {
        // Sorting by name makes the fingerprint independent of component order. Each component
        // becomes one "name|hash" line before the joined text is hashed to 16 hex characters.
        var text = string.Join('\n', components
            .OrderBy(component => component.Name, StringComparer.Ordinal)
            .Select(component => component.Name + "|" + component.Hash));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0, 8);
    }

    private async Task<string?> ReadAsync(string fileName, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_storeDirectory, fileName);
        try
        {
            // IO and access errors are treated as a missing file, so callers only ever see text or
            // null.
            return File.Exists(path)
                ? await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async Task WriteAsync(string fileName, string content, CancellationToken cancellationToken)
    {
        // The store directory may not exist yet on first activation.
        Directory.CreateDirectory(_storeDirectory);
        var path = Path.Combine(_storeDirectory, fileName);
        var temporaryPath = path + ".tmp";
        // The content goes to a .tmp file first and is moved over the target only after it is
        // fully written. A failed write therefore leaves the previous file intact.
        await File.WriteAllTextAsync(temporaryPath, content, cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, path, overwrite: true);
    }
}
