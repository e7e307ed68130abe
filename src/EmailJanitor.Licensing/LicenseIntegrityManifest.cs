/*
 * Records for a generation time plus file names paired with SHA-256 hashes.
 */
namespace EmailJanitor.Licensing;

public sealed record LicenseIntegrityEntry(string FileName, string Sha256);

public sealed record LicenseIntegrityManifest(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<LicenseIntegrityEntry> Files);
