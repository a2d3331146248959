using OBVERA.LocalTools.Plugins;
using Xunit;

namespace OBVERA.Tests.LocalTools.Services;

public class PluginCatalogResolveTests
{
    [Fact]
    public void OffersTheNewestLoadableReleaseAndHoldsBackBlockedAndTooNewOnes()
    {
        var catalog = new PluginCatalog
        {
            Plugins =
            [
                new() { Id = "A", Versions = [new() { Version = "1.0", File = "a1.zip" }, new() { Version = "1.2", DownloadUrl = "https://host/a12.zip" }, new() { Version = "2.0", ApiVersion = 9, File = "a2.zip" }] },
                new() { Id = "B", Version = "1.0", File = "b.zip" },
                new() { Id = "C", Versions = [new() { Version = "3.0", MinAppVersion = "9.0", File = "c.zip" }] },
                new() { Id = "D", Versions = [new() { Version = "1.0", File = "d.zip" }] },
                new() { Id = "G", Versions = [new() { Version = "1.0", File = "g.zip" }] },
            ],
            Blocked = [new() { Id = "D", Versions = ["1.0"], Reason = "corrupts songs" }],
        };
        var context = new PluginResolveContext
        {
            Installed = new Dictionary<string, string> { ["A"] = "1.0", ["G"] = "1.0" },
            Refused = new Dictionary<string, string> { ["G"] = "it isn't signed" },
            AppVersion = "1.0.0",
        };

        // Resolving reads nothing from Ignition.
        var items = new PluginCatalogService(null!).Resolve(catalog, context).ToDictionary(i => i.Entry.Id);

        Assert.Equal(PluginAvailability.UpdateAvailable, items["A"].Availability);
        Assert.Equal("https://host/a12.zip", items["A"].DownloadUrl);
        Assert.Equal(["1.2"], items["A"].NewReleases.Select(r => r.Version));
        Assert.Equal(PluginAvailability.Available, items["B"].Availability);
        Assert.Equal("b.zip", items["B"].DownloadUrl);
        Assert.Equal(PluginAvailability.RequiresNewerApp, items["C"].Availability);
        Assert.False(items["C"].CanInstall);
        Assert.Equal(PluginAvailability.Blocked, items["D"].Availability);
        Assert.Equal("turned off by CalbeTor (corrupts songs)", items["D"].RefusedReason);
        // The catalog's signed copy replaces a refused unsigned one of the same version.
        Assert.Equal(PluginAvailability.UpdateAvailable, items["G"].Availability);
    }
}
