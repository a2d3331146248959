using OBVERA.Core;
using OBVERA.Core.Policy;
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
}
