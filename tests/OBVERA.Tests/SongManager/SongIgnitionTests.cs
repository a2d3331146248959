using System.Reflection;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using IgnitionServer;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.LocalTools.Ignition;
using OBVERA.Plugins.SongManager;
using OBVERA.Tests.Core;
using OBVERA.Tests.Ignition;
using OBVERA.Tests.LocalTools.Tools;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.Tests.SongManager;

/// <summary>Keeps what each dialog says and answers every question with no.</summary>
public class IgnitionDialogs : DispatchProxy
{
    public List<string> Messages { get; } = [];

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Messages.Add((string)args![0]!);
        return method!.ReturnType == typeof(Task<bool>) ? Task.FromResult(false) : Task.CompletedTask;
    }
}

/// <summary>The Song Manager's Ignition actions against the stand-in server, one server port, so one at a time.</summary>
[Collection(nameof(StandIn))]
public class SongIgnitionTests
{
    private static readonly (int, string, string, string)[] Rows =
    [
        (1, "Marrow Kings", "Bone Orchard", "3.0"),
        (2, "Marrow Kings", "Crown of Ash", "1.2"),
        (3, "Velvet Arc", "Neon Cathedral", "1.5"),
    ];

    /// <summary>The page over <paramref name="songs"/>, the first one highlighted, with its dialogs kept.</summary>
    private static (SongManagerViewModel Page, List<string> Dialogs) Page(params Song[] songs)
    {
        var dialogs = DispatchProxy.Create<IDialogService, IgnitionDialogs>();
        var page = new SongManagerHost(songs: songs, services: s => s.AddSingleton(dialogs)).ViewModel;
        page.ClickSelectedItems = [songs[0]];
        return (page, ((IgnitionDialogs)(object)dialogs).Messages);
    }

    [AvaloniaFact]
    public async Task TheUpdateCheckLinksTheSongAndOffersIgnitionsNewerVersion()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));
        var song = StandIn.Song("Marrow Kings", "Crown of Ash", "1.0");
        var (page, dialogs) = Page(song);

        await page.CheckSongUpdateCommand.ExecuteAsync(null);

        Assert.Equal(2, song.IgnitionId);
        Assert.StartsWith("Marrow Kings - Crown of Ash: Ignition has v1.2, you have v1.0.", Assert.Single(dialogs));
    }

    [AvaloniaFact]
    public async Task AScanFlagsASongTheSyncedCatalogueHasNewerAndSavesTheFlag()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));
        // The catalogue mirror is kept in the page's own folder, out of the other tests' way.
        string root = TestWorkFolder.NewFolder();
        var host = new SongManagerHost(root, services: s => s.AddSingleton(_ => standIn.Catalog(root)));
        await host.Services.GetRequiredService<IgnitionLibraryService>().Catalog.SyncAsync();
        await new TestSong { DlcKey = "CrownOfAsh", Artist = "Marrow Kings", Title = "Crown of Ash", Author = "charter", Version = "1.0" }
            .WriteAsync(Path.Combine(host.Root, "dlc", "crown_p.psarc"));

        var page = host.ViewModel;
        await SongManagerHost.WaitUntil(() => page.UpdateCount == 1 && File.ReadAllText(host.SongsInfoPath).Contains("\"UpdateAvailable\":true"));

        Assert.Equal("1.2", page.SongCollection.Single().LatestIgnitionVersion);
        Assert.True(page.IsUpdateBannerVisible);
    }

    [AvaloniaFact]
    public async Task MoreByThisArtistListsTheArtistsSongsOnIgnition()
    {
        await using var standIn = await StandIn.StartAsync(StandIn.Catalogue(Rows));
        var (page, _) = Page(StandIn.Song("Marrow Kings", "Crown of Ash", "1.0"));

        await page.BrowseArtistCdlcsCommand.ExecuteAsync(null);

        var dialog = Assert.IsType<BrowseCdlcDialogViewModel>(page.DialogContent);
        Assert.True(page.IsDialogOpen);
        Assert.Equal(["Bone Orchard", "Crown of Ash"], dialog.Results.Select(r => r.Title).Order());
        dialog.CloseCommand.Execute(null);
        Assert.False(page.IsDialogOpen);
    }

    [AvaloniaFact]
    public async Task CompareCollectionTagsEachSongWithItsPlaceInTheCollection()
    {
        var data = StandIn.Catalogue(Rows);
        data.User.Collection = [new CollectedCdlc { Id = 1, Version = "3.0" }, new CollectedCdlc { Id = 2, Version = "1.0" }];
        await using var standIn = await StandIn.StartAsync(data);
        await standIn.SignInAsync();
        Song[] songs =
        [
            StandIn.Song("Marrow Kings", "Bone Orchard", "3.0"),
            StandIn.Song("Marrow Kings", "Crown of Ash", "1.0"),
            StandIn.Song("Nobody Known", "Unlisted Song", "1.0"),
        ];
        var (page, dialogs) = Page(songs);

        await page.CompareCollectionCommand.ExecuteAsync(null);

        Assert.Equal(["Yes", "Outdated", ""], songs.Select(s => s.InIgnitionCollection));
        Assert.Contains("Outdated (local is older): 1", Assert.Single(dialogs));
    }

    [AvaloniaFact]
    public async Task WithIgnitionUnreachableCompareCollectionWarnsAndKeepsTheTags()
    {
        // No stand-in runs: the Ignition address points at a closed port.
        var song = StandIn.Song("Marrow Kings", "Bone Orchard", "3.0");
        song.InIgnitionCollection = "Yes";
        var (page, dialogs) = Page(song);

        await page.CompareCollectionCommand.ExecuteAsync(null);

        Assert.Equal("Yes", song.InIgnitionCollection);
        Assert.StartsWith("WARNING: Ignition returned only part of your collection.", Assert.Single(dialogs));
    }

    [AvaloniaFact]
    public void ReviewingTheUpdatesOpensTheIgnitionPage()
    {
        var messenger = new WeakReferenceMessenger();
        string? opened = null;
        messenger.Register<NavigateToPluginRequested>(this, (_, m) => opened = m.Label);
        var song = StandIn.Song("Marrow Kings", "Crown of Ash", "1.0");
        song.UpdateAvailable = true;
        var page = new SongManagerHost(songs: [song], services: s => s.AddSingleton<IMessenger>(messenger)).ViewModel;
        Assert.True(page.IsUpdateBannerVisible);

        var review = page.GetPaletteCommands().Single(c => c.Label == "Review updates on Ignition");
        review.Command.Execute(review.Parameter);

        Assert.Equal("Ignition", opened);
    }
}
