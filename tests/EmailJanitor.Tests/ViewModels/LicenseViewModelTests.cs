using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Tests.ViewModels;

public sealed class LicenseViewModelTests
{
    private static readonly ProLicenseStatus ValidStatus = new(true, "Pro", null, "FP", null, "PRO-****-1234")
    {
        FailureKind = ProLicenseFailureKind.None
    };

    [Fact]
    public void ActivationRaisesActivatedWithTheNewStatusAndClearsTheKey()
    {
        var service = new FakeLicenseService(ValidStatus);
        using var license = new LicenseViewModel(service, new NullLog());
        ProLicenseStatus? activated = null;
        license.Activated += status => activated = status;

        license.RegistrationKey = "  PRO-KEY  ";
        license.ActivateCommand.Execute(null);

        Assert.Equal("PRO-KEY", service.ActivatedKey);
        Assert.Same(ValidStatus, activated);
        Assert.True(license.IsActive);
        Assert.Equal(string.Empty, license.RegistrationKey);
    }

    [Fact]
    public void RefusedActivationShowsWhyAndKeepsTheKey()
    {
        var refused = ProLicenseStatus.Missing with { FailureKind = ProLicenseFailureKind.Revoked };
        using var license = new LicenseViewModel(new FakeLicenseService(refused), new NullLog());
        var raised = false;
        license.Activated += _ => raised = true;

        license.RegistrationKey = "PRO-KEY";
        license.ActivateCommand.Execute(null);

        Assert.False(raised);
        Assert.Equal(LicenseUiState.Error, license.State);
        Assert.Contains("no longer valid", license.Message);
        Assert.Equal("PRO-KEY", license.RegistrationKey);
    }

    [Fact]
    public void DeactivationRaisesDeactivatedAndReturnsToReady()
    {
        var service = new FakeLicenseService(ValidStatus);
        using var license = new LicenseViewModel(service, new NullLog());
        license.UpdateContext(isConnected: true, ValidStatus);
        var raised = false;
        license.Deactivated += () => raised = true;

        license.DeactivateCommand.Execute(null);

        Assert.True(service.Deactivated);
        Assert.True(raised);
        Assert.Equal(LicenseUiState.Ready, license.State);
    }

    private sealed class FakeLicenseService(ProLicenseStatus activationResult) : IProLicenseService
    {
        public string? ActivatedKey { get; private set; }

        public bool Deactivated { get; private set; }

        public Task<ProLicenseStatus> GetStatusAsync(CancellationToken cancellationToken) => Task.FromResult(ProLicenseStatus.Missing);

        public Task<ProLicenseStatus> ActivateAsync(string registrationKey, CancellationToken cancellationToken)
        {
            ActivatedKey = registrationKey;
            return Task.FromResult(activationResult);
        }

        public Task DeactivateAsync(CancellationToken cancellationToken)
        {
            Deactivated = true;
            return Task.CompletedTask;
        }
    }

    private sealed class NullLog : IInternalDiagnosticLog
    {
        public Task WriteEventAsync(string category, string message, IReadOnlyDictionary<string, string?>? context, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task WriteExceptionAsync(string category, string message, Exception exception, IReadOnlyDictionary<string, string?>? context = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
