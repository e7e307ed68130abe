using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Windows;

/// <summary>
/// Keeps the saved accounts in one file in the current-user profile, encrypted as a whole with
/// Windows data protection (CurrentUser scope), so only the same Windows user can read it. Where
/// Windows data protection is missing, reading an existing file and every save throw
/// PlatformNotSupportedException, and the app reports that credential storage is unavailable.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialVault : ICredentialVault
{
    private const int CurrentVersion = 1;

    private sealed class VaultDocument
    {
        public int Version { get; set; } = CurrentVersion;

        public string? LastUsedEmailAddress { get; set; }

        /// <summary>
        /// In the order the addresses were first saved; a later save replaces an entry in place.
        /// </summary>
        public List<StoredCredential> Credentials { get; set; } = [];
    }

    private readonly string _storePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// A null path puts the store in the same folder as the default diagnostics log.
    /// </summary>
    public WindowsCredentialVault(string? storePath = null)
    {
        _storePath = storePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "credentials.dat");
    }

    public async Task SaveAsync(StoredCredential credential, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentException.ThrowIfNullOrWhiteSpace(credential.EmailAddress);

        // The address is stored trimmed. Matching also trims and ignores case, so an address
        // differing only in case or surrounding spaces replaces the existing entry and takes the
        // new spelling.
        var saved = credential with { EmailAddress = credential.EmailAddress.Trim() };
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read, change and write all happen under the gate, so concurrent saves through this
            // instance cannot drop each other's entries.
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            int index = document.Credentials.FindIndex(entry => IsSameAddress(entry.EmailAddress, saved.EmailAddress));
            if (index < 0)
            {
                document.Credentials.Add(saved);
            }
            else
            {
                document.Credentials[index] = saved;
            }

            // Every save, new or replacing, makes this address the last used one.
            document.LastUsedEmailAddress = saved.EmailAddress;
            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// This method takes no gate itself. LoadAllAsync takes it, and SemaphoreSlim is not reentrant,
    /// so waiting here as well would deadlock.
    /// </summary>
    public async Task<StoredCredential?> LoadAsync(string emailAddress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(emailAddress);

        return (await LoadAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(entry => IsSameAddress(entry.EmailAddress, emailAddress));
    }

    public async Task<StoredCredential?> LoadLastAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            return document.LastUsedEmailAddress is not { } lastUsed
                ? null
                : document.Credentials.FirstOrDefault(entry => IsSameAddress(entry.EmailAddress, lastUsed));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<StoredCredential>> LoadAllAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Returns a copy, so later saves do not change what the caller holds.
            return document.Credentials.ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string emailAddress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(emailAddress);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadAsync(cancellationToken).ConfigureAwait(false);
            // Nothing is written when no entry matched, so deleting an unknown address never
            // creates the file.
            if (document.Credentials.RemoveAll(entry => IsSameAddress(entry.EmailAddress, emailAddress)) == 0)
            {
                return;
            }

            // The last-used mark goes with its credential; LoadLastAsync then returns null.
            if (document.LastUsedEmailAddress is { } lastUsed && IsSameAddress(lastUsed, emailAddress))
            {
                document.LastUsedEmailAddress = null;
            }

            await WriteAsync(document, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Callers must hold the gate. A missing file reads as an empty vault. A file from another
    /// Windows user or a damaged file makes Unprotect throw CryptographicException, and bad JSON
    /// throws JsonException.
    /// </summary>
    private async Task<VaultDocument> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_storePath))
        {
            return new VaultDocument();
        }

        byte[] protectedBytes = await File.ReadAllBytesAsync(_storePath, cancellationToken).ConfigureAwait(false);
        byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
        var document = JsonSerializer.Deserialize<VaultDocument>(plainBytes);
        // An unknown version is treated as empty, so the next save replaces it.
        if (document is null || document.Version != CurrentVersion)
        {
            return new VaultDocument();
        }

        // The JSON may carry "Credentials": null, which replaces the default list.
        document.Credentials ??= [];
        return document;
    }

    private async Task WriteAsync(VaultDocument document, CancellationToken cancellationToken)
    {
        byte[] protectedBytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(document),
            optionalEntropy: null,
            DataProtectionScope.CurrentUser);

        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)
            ?? throw new InvalidOperationException("The credential storage path is invalid."));
        // Written to a temporary file and moved over the store, so a failed write never leaves a
        // partial vault.
        string tempPath = $"{_storePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(tempPath, protectedBytes, cancellationToken).ConfigureAwait(false);
            File.Move(tempPath, _storePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only acts after
            // a failed write or move.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { /* A leftover temporary file does not change the saved vault. */ }
        }
    }

    private static bool IsSameAddress(string left, string right) =>
        string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}
