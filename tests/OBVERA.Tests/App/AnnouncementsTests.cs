using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using OBVERA.LocalTools.Ignition;
using OBVERA.Tests.Ignition;
using RalvoVo.ViewModels.Common;
using static OBVERA.Tests.SongManager.SongManagerHost;

namespace OBVERA.Tests.App;

[Collection(nameof(StandIn))]
public class AnnouncementsTests
{
    [AvaloniaFact]
    public async Task SigningInBringsTheAnnouncementsAndADismissedBannerStaysListed()
    {
        var data = StandIn.Catalogue();
        data.Announcements =
        [
            new JsonObject { ["id"] = 1, ["title"] = "Maintenance tonight", ["style"] = "critical" },
            new JsonObject { ["id"] = 2, ["title"] = "New plug-ins", ["style"] = "info" },
        ];
        await using var standIn = await StandIn.StartAsync(data);
        var announcements = standIn.Get<AnnouncementsViewModel>();
        var users = standIn.Get<IgnitionUserService>();

        // Signing in, as the startup gate does it, refreshes the announcements without waiting for their timer.
        await standIn.SignInAsync();
        await users.RefreshAsync();
        await WaitUntil(() => announcements.HasAny);

        var banner = Assert.Single(announcements.Banners);
        Assert.Equal("Maintenance tonight", banner.Title);
        announcements.DismissCommand.Execute(banner);
        Assert.False(announcements.HasBanners);
        Assert.Equal((2, 1), (announcements.All.Count, announcements.OpenCount));

        // Signing out clears them.
        standIn.Tokens.ClearToken();
        await users.RefreshAsync();
        await WaitUntil(() => !announcements.HasAny);
    }
}
