/*
 * Runs the Pro licence service against a fresh temporary folder per test instance, which Dispose
 * removes. With nothing stored, the status is Basic and NotActivated. Refused activations leave no
 * files behind. An activation file that is present but unsigned is reported as a signature
 * failure.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Licensing;

namespace EmailJanitor.Tests.Licensing;

public sealed class ProLicenseServiceTests : IDisposable
{
    /// <summary>
    /// A unique name per test instance, not created here, so each test starts from a missing
    /// folder.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "ej-licence-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public async Task NothingStoredIsBasic()
    {
        // The folder does not exist yet, so the status must come from an empty store.
        var status = await new ProLicenseService(_directory, _directory).GetStatusAsync(CancellationToken.None);

        Assert.False(status.IsValid);
        Assert.Equal("Basic", status.Edition);
        Assert.Equal(ProLicenseFailureKind.NotActivated, status.FailureKind);
    }

    [Theory]
    [InlineData("")]
    [InlineData("not-a-key")]
    [InlineData("ABCD-EFGH-JKLM-NPQR-STUV-WXYZ")]
    public async Task ActivationRefusesBadKeysAndStoresNothing(string key)
    {
        var service = new ProLicenseService(_directory, _directory);

        var status = await service.ActivateAsync(key, CancellationToken.None);

        Assert.False(status.IsValid);
        Assert.Equal(ProLicenseFailureKind.InvalidKey, status.FailureKind);
        // Passes when the folder was never created or holds no files, so a refused key writes
        // nothing.
        Assert.False(Directory.Exists(_directory) && Directory.EnumerateFiles(_directory).Any());
        // A second read from the same instance confirms no valid state was cached after the
        // refusal.
        Assert.False((await service.GetStatusAsync(CancellationToken.None)).IsValid);
    }

    [Fact]
    public async Task EditedStoredActivationIsInvalid()
    {
        Directory.CreateDirectory(_directory);
        await File.WriteAllTextAsync(Path.Combine(_directory, "pro-registration.key"), "ABCDEFGHJKLMNPQRSTUVWXYZ");
        // The activation JSON has a schema version but no signature or other fields.
        await File.WriteAllTextAsync(Path.Combine(_directory, "pro-activation.json"), "{\"schemaVersion\":2,\"isDeactivated\":false}");

        var status = await new ProLicenseService(_directory, _directory).GetStatusAsync(CancellationToken.None);

        Assert.False(status.IsValid);
        // Expecting SignatureInvalid rather than NotActivated means the stored files were read and
        // then refused.
        Assert.Equal(ProLicenseFailureKind.SignatureInvalid, status.FailureKind);
    }
}
