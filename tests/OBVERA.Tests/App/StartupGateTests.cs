using OBVERA.Core;
using OBVERA.Core.Policy;
using OBVERA.LocalTools.Ignition;
using RalvoVo.ViewModels.Common;

namespace OBVERA.Tests.App;

public class StartupGateTests
{
    [Fact]
    public void AgreementShowsOnAFreshInstallAndNotOnceAccepted()
    {
        string path = Path.Combine(Core.TestWorkFolder.NewFolder(), "appSettings.json");
        var settings = new AppSettings();
        settings.LoadFromFile(path, false);

        var gate = new StartupGateViewModel(settings);
        Assert.True(gate.ShowAgreement);
        Assert.False(gate.ShowLogin);

        // Accept only counts once the agreement was read to the end and ticked.
        gate.AcceptCommand.Execute(null);
        Assert.True(gate.ShowAgreement);
        gate.HasReadAgreement = true;
        gate.AgreementAccepted = true;
        gate.AcceptCommand.Execute(null);
        Assert.False(gate.ShowAgreement);
        Assert.True(gate.ShowLogin);

        // The next start reads the acceptance back and goes straight to sign-in.
        var reloaded = new AppSettings();
        reloaded.LoadFromFile(path, false);
        Assert.Equal(ReleasePolicy.AgreementVersion, reloaded.AcceptedAgreementVersion);
        var next = new StartupGateViewModel(reloaded);
        Assert.False(next.ShowAgreement);
        Assert.True(next.ShowLogin);
    }

    [Fact]
    public async Task ACodeSignInStartedDuringTheBrowserSignInStaysCancellable()
    {
        var settings = new AppSettings();
        settings.LoadFromFile(Path.Combine(Core.TestWorkFolder.NewFolder(), "appSettings.json"), false);
        var browser = new TaskCompletionSource<bool>();
        var gate = new StartupGateViewModel(settings)
        {
            LoginOverride = _ => browser.Task,
            DeviceStartOverride = _ => Task.FromResult<DeviceCodeOffer?>(
                new("device", "ABCD-EFGH", "https://example.invalid/device", "https://example.invalid/device?code=ABCD-EFGH", TimeSpan.FromMinutes(15), TimeSpan.FromSeconds(5))),
            DeviceWaitOverride = async (_, ct) =>
            {
                await Task.Delay(Timeout.Infinite, ct);
                return DeviceSignInResult.Expired;
            },
        };

        Task signIn = gate.SignInCommand.ExecuteAsync(null);
        Task withCode = gate.SignInWithCodeCommand.ExecuteAsync(null);
        Assert.True(gate.ShowDeviceCode);
        // The browser attempt ends, cancelled by the code sign-in, while the code is on screen.
        browser.SetCanceled();
        await signIn;

        Assert.True(gate.IsBusy);
        gate.CancelSignInCommand.Execute(null);
        await withCode;
        Assert.Equal("Sign-in cancelled.", gate.StatusMessage);
        Assert.False(gate.IsBusy);
    }
}
