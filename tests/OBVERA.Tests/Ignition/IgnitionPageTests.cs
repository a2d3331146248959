using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IgnitionServer;
using OBVERA.Core;
using OBVERA.Plugins.Ignition;

namespace OBVERA.Tests.Ignition;

[Collection(nameof(StandIn))]
public class IgnitionPageTests
{
    [AvaloniaFact]
    public async Task ThePageFillsItsTabsFromASyncedCatalogue()
    {
        var data = StandIn.Catalogue(
            (1, "Marrow Kings", "Bone Orchard", "3.0"),
            (2, "Marrow Kings", "Crown of Ash", "1.2"),
            (3, "Glass Harbour", "Mirror Season", "2.2"),
            (4, "Velvet Arc", "Neon Cathedral", "1.5"),
            (5, "Velvet Arc", "Paper Satellites", "2.0"));
        data.User.Saved = [4, 1];
        data.User.Recommendations = [new StandInRecommendation { Cdlc = 5, Score = 0.8, Reasons = ["Saved by players like you"] }];
        await using var standIn = await StandIn.StartAsync(data);
        await standIn.SignInAsync();
        standIn.Get<SharedData>().ReplaceCollection(
        [
            StandIn.Song("Someone Else", "Renamed Locally", "2.0", ignitionId: 1),
            StandIn.Song("Marrow Kings", "Crown of Ash", "1.0"),
            StandIn.Song("Glass Harbor", "Mirror Seasons", "2.0"),
            StandIn.Song("Nobody Known", "Unlisted Song", "1.0"),
        ]);
        // The page's view model as the program's plug-in loading registers and resolves it.
        var page = (IgnitionViewModel)standIn.Get(new IgnitionPlugin().ViewModelType);

        await page.SyncNowCommand.ExecuteAsync(null);

        Assert.Null(page.ErrorText);
        Assert.Equal([2, 1, 1, 1, 3], page.Tabs.Select(t => t.Count));
        Assert.Equal(["Marrow Kings", "Someone Else"], page.Updates.Select(u => u.Item.Song.ArtistName.Value).Order());
        Assert.Equal("Neon Cathedral", page.Saved.Single().Title);
        Assert.Equal("Paper Satellites", page.Recommended.Single().Title);
        Assert.True(page.ShownMatched.Single(m => m.IsFuzzy).Match.NeedsConfirmation);

        // The view shows the five tabs with their counts.
        var window = new Window { Content = new IgnitionView { DataContext = page } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var tabs = ((IgnitionView)window.Content).FindControl<ItemsControl>("TabStrip")!;
        Assert.Equal(5, tabs.ItemCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnUpToDateLibrarySaysSoOnceTheRefreshEnds()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue((1, "Marrow Kings", "Bone Orchard", "3.0")));
        await standIn.SignInAsync();
        standIn.Get<SharedData>().ReplaceCollection([StandIn.Song("Marrow Kings", "Bone Orchard", "3.0")]);
        var page = (IgnitionViewModel)standIn.Get(new IgnitionPlugin().ViewModelType);
        var window = new Window { Content = new IgnitionView { DataContext = page } };
        window.Show();

        await page.RefreshCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.Empty(page.Updates);
        var empty = window.GetVisualDescendants().OfType<TextBlock>()
            .Single(t => t.Text == "Everything in your library is up to date.");
        Assert.True(empty.IsVisible);
        window.Close();
    }
}
