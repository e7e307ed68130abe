/*
 * Checks that a refused activation leaves the view model inactive with a reason shown, keeps the
 * typed key, raises no Activated event and writes nothing to the license store.
 */
using EmailJanitor.Desktop.ViewModels;
using EmailJanitor.Licensing;
using EmailJanitor.Windows;

namespace EmailJanitor.Tests.ViewModels;

public sealed class LicenseViewModelTests
{
    [Fact]
    public async Task RefusedActivationShowsWhyKeepsTheKeyAndStoresNothing()
    {
        var root = Path.Combine(Path.GetTempPath(), "ej-licence-vm-" + Guid.NewGuid().ToString("N"));
        var store = Path.Combine(root, "store");
        try
        {
            using var license = new LicenseViewModel(new ProLicenseService(store, store), new LocalDiagnosticLog(Path.Combine(root, "diagnostics.log")));
            var raised = false;
            license.Activated += _ => raised = true;
            license.RegistrationKey = "ABCD-EFGH-JKLM-NPQR-STUV-WXYZ";
            var finished = new TaskCompletionSource();
            // The command runs asynchronously, and it becomes executable again when it finishes,
            // which is what completes the wait below.
            license.ActivateCommand.CanExecuteChanged += (_, _) =>
            {
                if (license.ActivateCommand.CanExecute(null))
                {
                    finished.TrySetResult();
                }
            };

            license.ActivateCommand.Execute(null);
            // Times out after ten seconds, instead of hanging, if the command never becomes
            // executable again.
            await finished.Task.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.False(raised);
            Assert.False(license.IsActive);
            Assert.Contains("not valid", license.Message);
            Assert.Equal("ABCD-EFGH-JKLM-NPQR-STUV-WXYZ", license.RegistrationKey);
            // Passes whether the store folder was never created or is empty.
            Assert.False(Directory.Exists(store) && Directory.EnumerateFileSystemEntries(store).Any());
        }
        finally
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, recursive: true);
            }
        }
    }
}
