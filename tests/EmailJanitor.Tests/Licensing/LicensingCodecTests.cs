/*
 * Tests that the licensing codecs refuse bad input. Registration keys that fail validation report
 * the Missing status. Key normalization and display masking give fixed strings. The activation,
 * revocation and integrity-manifest readers each reject one shared set of documents, and even then
 * the revocation and manifest readers hand back usable empty results.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Licensing;

namespace EmailJanitor.Tests.Licensing;

public sealed class LicensingCodecTests
{
    /// <summary>
    /// A fixed day keeps key validation from depending on the machine clock.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 6, 1);

    [Theory]
    [InlineData("")]
    [InlineData("ABCD-EFGH")]
    [InlineData("ABCD-EFGH-JKLM-NPQR-STUV-WXY1")]
    [InlineData("ABCD-EFGH-JKLM-NPQR-STUV-WXYZ")]
    public void RegistrationKeyRefusesEmptyShortForeignAndUnsignedKeys(string key)
    {
        // Every inline key must fail the same way: false with the shared Missing instance, never
        // another failure status.
        Assert.False(ProRegistrationKeyCodec.TryValidate(key, Today, out var status));
        Assert.Same(ProLicenseStatus.Missing, status);
    }

    [Fact]
    public void RegistrationKeyIsNormalizedAndMasked()
    {
        // Whitespace of any kind (space, CR, LF, tab) and hyphens are dropped and letters
        // upper-cased, so " abcd-efgh\r\njk lm\t" becomes the twelve characters ABCDEFGHJKLM.
        Assert.Equal("ABCDEFGHJKLM", ProRegistrationKeyCodec.Normalize(" abcd-efgh\r\njk lm\t"));
        // Only the last four-character group survives, upper-cased, and the other five groups are
        // starred in the same grouped layout.
        Assert.Equal("****-****-****-****-****-WXYZ", ProRegistrationKeyCodec.MaskForDisplay("abcd-efgh-jkmn-pqrs-tuvw-wxyz"));
        // A key too short to mask gives the fixed text Unavailable instead of a partial mask.
        Assert.Equal("Unavailable", ProRegistrationKeyCodec.MaskForDisplay("ABCD"));
    }

    /// <summary>
    /// The last four documents come in pairs, each the same as the one before it plus a signature
    /// field, so both the unsigned and the signed form must be refused.
    /// </summary>
    public static TheoryData<string> RefusedDocuments => new()
    {
        "",
        "not json",
        "{\"schemaVersion\":99}",
        "{\"schemaVersion\":1,\"generatedAtUtc\":\"2026-01-01T00:00:00Z\",\"issuedAtUtc\":\"2026-01-01T00:00:00Z\",\"refreshAfterUtc\":\"2026-02-01T00:00:00Z\",\"files\":[{\"fileName\":\"app.dll\",\"sha256\":\"" + new string('A', 64) + "\"}],\"revoked\":[]}",
        "{\"schemaVersion\":1,\"generatedAtUtc\":\"2026-01-01T00:00:00Z\",\"issuedAtUtc\":\"2026-01-01T00:00:00Z\",\"refreshAfterUtc\":\"2026-02-01T00:00:00Z\",\"files\":[{\"fileName\":\"app.dll\",\"sha256\":\"" + new string('A', 64) + "\"}],\"revoked\":[],\"signature\":\"" + Convert.ToBase64String(new byte[32]) + "\"}",
        "{\"schemaVersion\":2,\"keyFingerprint\":\"0123456789AB\",\"activatedOn\":\"2026-01-02\",\"lastBoundAtUtc\":\"2026-01-02T00:00:00Z\",\"machineFingerprint\":\"0123456789ABCDEF\",\"components\":[{\"name\":\"host\",\"hash\":\"0123456789ABCDEF\"},{\"name\":\"os\",\"hash\":\"0123456789ABCDEF\"}],\"reactivationsRemaining\":2,\"isDeactivated\":false}",
        "{\"schemaVersion\":2,\"keyFingerprint\":\"0123456789AB\",\"activatedOn\":\"2026-01-02\",\"lastBoundAtUtc\":\"2026-01-02T00:00:00Z\",\"machineFingerprint\":\"0123456789ABCDEF\",\"components\":[{\"name\":\"host\",\"hash\":\"0123456789ABCDEF\"},{\"name\":\"os\",\"hash\":\"0123456789ABCDEF\"}],\"reactivationsRemaining\":2,\"isDeactivated\":false,\"signature\":\"" + Convert.ToBase64String(new byte[32]) + "\"}"
    };

    [Theory]
    [MemberData(nameof(RefusedDocuments))]
    public void SignedDocumentCodecsRefuseEmptyMalformedWrongSchemaUnsignedAndTamperedDocuments(string document)
    {
        // Every reader gets every document, including ones shaped for the other codecs.
        Assert.False(LicenseActivationEnvelopeCodec.TryReadSignedDocument(document, out _));
        Assert.False(LicenseRevocationListCodec.TryReadSignedDocument(document, out var revocations));
        // On failure the revocation result is still a non-null object that reports itself as not
        // current.
        Assert.False(revocations.IsCurrent(DateTimeOffset.UtcNow));
        Assert.False(LicenseIntegrityManifestCodec.TryReadSignedDocument(document, out var manifest));
        // A refused manifest comes back with an empty file list rather than null.
        Assert.Empty(manifest.Files);
    }
}
