using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Tags;
using OBVERA.Plugins.SongManager;
using OBVERA.Tests.Core;
using OBVERA.Tests.LocalTools.Export;
using OBVERA.UserInterface.ViewModels;
using Rocksmith2014.Essentials;
using static OBVERA.Tests.SongManager.SongManagerHost;

namespace OBVERA.Tests.SongManager;

[Collection("Work folder files")]
public class SongTagRatingTests
{
    private const string LeadId = "0A1B2C3D000000000000000000000001";

    /// <summary>A song whose lead arrangement the profile knows by <see cref="LeadId"/>.</summary>
    private static Song PlayedSong(string title, string persistentId = LeadId)
    {
        var song = NewSong(title, 2001);
        song.Arrangements[0].PersistentId = persistentId;
        return song;
    }

    /// <summary>A game profile with six empty song lists and the given plays and mastery per arrangement.</summary>
    private static async Task<string> WriteProfileAsync(string path, params (string Id, int Plays, double Mastery)[] songs)
    {
        var stats = new JsonObject();
        foreach (var (id, plays, mastery) in songs)
            stats[id] = new JsonObject { ["PlayedCount"] = plays, ["MasteryPeak"] = mastery, ["DateLAS"] = "2026-05-01 20:15:00" };
        var json = new JsonObject
        {
            ["FavoritesListRoot"] = new JsonObject { ["FavoritesList"] = new JsonArray() },
            ["SongListsRoot"] = new JsonObject { ["SongLists"] = new JsonArray(new JsonArray(), new JsonArray(), new JsonArray(), new JsonArray(), new JsonArray(), new JsonArray()) },
            ["Stats"] = new JsonObject { ["SongsPlayedCount"] = 1, ["Songs"] = stats },
        };
        await ProfileManager.EncryptAsync(json.ToJsonString(), path, 77);
        return path;
    }

    private static async Task<JsonNode> SongListsOf(string profile) =>
        JsonNode.Parse((await ProfileManager.DecryptToStringAsync(profile)).Item1)!["SongListsRoot"]!["SongLists"]!;

    /// <summary>Highlights the song in the grid and gives the grid keyboard focus, as clicking its row does.</summary>
    private static Window SelectInGrid(SongManagerView view, Song song)
    {
        view.SongListMaster.SelectedItem = song;
        view.SongListMaster.Focus();
        return (Window)TopLevel.GetTopLevel(view)!;
    }

    [AvaloniaFact]
    public async Task CtrlTTagsTheSelectedSongAndTheGridMenuTakesTheTagOff()
    {
        using var host = new SongManagerHost(songs: [NewSong("Alpha", 1990), NewSong("Beta", 2005)]);
        var view = host.ShowView();
        var vm = host.ViewModel;
        var alpha = vm.SongCollection.Single(s => s.Title.Value == "Alpha");
        string tag = "Practice " + Guid.NewGuid().ToString("N")[..8];

        SelectInGrid(view, alpha).KeyPress(Key.T, RawInputModifiers.Control, PhysicalKey.T, "t");
        var editor = Assert.IsType<TagEditorDialogViewModel>(vm.DialogContent);
        editor.NewTagName = tag;
        editor.AddTagCommand.Execute(null);
        await editor.SaveCommand.ExecuteAsync(null);

        Assert.False(vm.IsDialogOpen);
        Assert.Equal([tag], alpha.TagNames);
        Assert.Contains(tag, File.ReadAllText(Path.Combine(Constants.WorkFolder, "tagStore.json")));

        var gridMenu = (MenuFlyout)view.SongListMaster.ContextFlyout!;
        gridMenu.ShowAt(view.SongListMaster);
        var item = gridMenu.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Tags"))
            .Items.OfType<MenuItem>().Single(m => Equals(m.Header, tag));
        Assert.True(item.IsChecked);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        gridMenu.Hide();

        await WaitUntil(() => alpha.TagNames.Count == 0);
        Assert.Empty(vm.SongCollection.Single(s => s.Title.Value == "Beta").TagNames);
    }

    [AvaloniaFact]
    public async Task AltFourRatesTheSelectedSongAndTheRatingIsSaved()
    {
        using var host = new SongManagerHost(songs: [NewSong("Alpha", 1990), NewSong("Beta", 2005)]);
        var view = host.ShowView();
        var vm = host.ViewModel;
        var alpha = vm.SongCollection.Single(s => s.Title.Value == "Alpha");

        SelectInGrid(view, alpha).KeyPress(Key.D4, RawInputModifiers.Alt, PhysicalKey.Digit4, "4");
        // The footer's rating average follows the new rating.
        await WaitUntil(() => view.SongListMaster.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Avg 4.0 ★"));
        await vm.LeaveTab();

        Assert.Equal(4, alpha.Rating);
        Assert.Equal(0, vm.SongCollection.Single(s => s.Title.Value == "Beta").Rating);
        var saved = new SongUserDataStore(new LoggingService(NullLoggerFactory.Instance), Path.Combine(host.Root, "userdata.json"));
        await saved.LoadAsync();
        Assert.Equal(4, saved.GetRating(alpha));
    }

    [AvaloniaFact]
    public async Task AltFourWithNoSongSelectedRatesNothing()
    {
        using var host = new SongManagerHost(songs: [NewSong("Alpha", 1990)]);
        var view = host.ShowView();
        view.SongListMaster.Focus();
        view.SongListMaster.SelectedItem = null;

        ((Window)TopLevel.GetTopLevel(view)!).KeyPress(Key.D4, RawInputModifiers.Alt, PhysicalKey.Digit4, "4");
        await host.ViewModel.LeaveTab();

        Assert.Equal(0, host.ViewModel.SongCollection.Single().Rating);
        Assert.False(File.Exists(Path.Combine(host.Root, "userdata.json")));
    }

    [AvaloniaFact]
    public async Task PlayStatsComeFromTheGameProfileWhenTheTabOpensAndOnReload()
    {
        var song = PlayedSong("Alpha");
        using var host = new SongManagerHost(songs: [song]);
        string profile = await WriteProfileAsync(Path.Combine(host.Root, "77_prfldb"), (LeadId, 3, 0.5));
        host.Settings.RsProfilePath = profile;
        var vm = host.ViewModel;
        await WaitUntil(() => song.PlayCount == 3);

        await WriteProfileAsync(profile, (LeadId, 5, 0.8));
        File.SetLastWriteTimeUtc(profile, DateTime.UtcNow.AddMinutes(1));
        await vm.ActivateAsync();
        await WaitUntil(() => song.PlayCount == 5);
        Assert.Equal(0.8, song.MasteryPeak);
        Assert.Equal(new DateTime(2026, 5, 1, 20, 15, 0), song.LastPlayed);

        var reload = vm.GetPaletteCommands().Single(c => c.Label == "Reload play stats");
        reload.Command.Execute(reload.Parameter);
        await WaitUntil(() => vm.NoticeText?.StartsWith("Play stats reloaded from 77_prfldb") == true);
    }

    [AvaloniaFact]
    public async Task ReloadWithoutAProfileSaysSoAndLeavesTheSongsUnplayed()
    {
        var song = PlayedSong("Alpha");
        using var host = new SongManagerHost(songs: [song]);
        host.Settings.RsProfilePath = Path.Combine(host.Root, "missing_prfldb");
        var vm = host.ViewModel;

        var reload = vm.GetPaletteCommands().Single(c => c.Label == "Reload play stats");
        reload.Command.Execute(reload.Parameter);

        await WaitUntil(() => vm.NoticeText?.StartsWith("Couldn't find a Rocksmith profile") == true);
        Assert.False(song.HasPlayStats);
    }

    /// <summary>Opens the smart list from the palette over a profile where only Alpha is between 40 and 65% mastered.</summary>
    private static async Task<SmartListDialogViewModel> OpenSmartListAsync(SongManagerHost host, string profile)
    {
        await WriteProfileAsync(profile, (LeadId, 4, 0.5), ("0A1B2C3D000000000000000000000002", 9, 0.95));
        host.Settings.RsProfilePath = profile;
        var vm = host.ViewModel;
        var entry = vm.GetPaletteCommands().Single(c => c.Label == "Smart list…");
        entry.Command.Execute(entry.Parameter);
        await WaitUntil(() => vm.DialogContent is SmartListDialogViewModel { SelectedProfile: not null });
        var dialog = (SmartListDialogViewModel)vm.DialogContent!;
        await dialog.StatsLoad;
        return dialog;
    }

    private static Song[] SmartListSongs() => [PlayedSong("Alpha"), PlayedSong("Beta", "0A1B2C3D000000000000000000000002")];

    [AvaloniaFact]
    public async Task TheSmartListWritesTheMatchingSongsIntoAProfileSongList()
    {
        using var host = new SongManagerHost(songs: SmartListSongs());
        string profile = Path.Combine(host.Root, "77_prfldb");
        var dialog = await OpenSmartListAsync(host, profile);

        // The Write button enables itself when the command says it can run now.
        bool enabled = false;
        dialog.WriteCommand.CanExecuteChanged += (_, _) => enabled = dialog.WriteCommand.CanExecute(null);
        dialog.SelectedList = dialog.Lists.Single(l => l.Name == "Song List 2");
        Assert.True(enabled);
        await dialog.WriteCommand.ExecuteAsync(null);

        Assert.Equal("Wrote 1 songs to Song List 2.", dialog.StatusText);
        var lists = await SongListsOf(profile);
        Assert.Equal(["Alpha"], lists[1]!.AsArray().Select(k => (string)k!));
        Assert.Empty(lists[0]!.AsArray());
    }

    [AvaloniaFact]
    public async Task TheSmartListWritesNothingWhileTheGameRuns()
    {
        using var host = new SongManagerHost(songs: SmartListSongs(), services: s =>
            s.AddSingleton(sp => new ProfileService(sp.GetRequiredService<ILoggingService>()) { IsGameRunning = () => true }));
        string profile = Path.Combine(host.Root, "77_prfldb");
        var dialog = await OpenSmartListAsync(host, profile);
        dialog.SelectedList = dialog.Lists.Single(l => l.Name == "Song List 2");

        await dialog.WriteCommand.ExecuteAsync(null);

        Assert.Equal("Rocksmith is running. Close it, then write the list.", dialog.StatusText);
        Assert.Empty((await SongListsOf(profile))[1]!.AsArray());
    }

    [AvaloniaFact]
    public async Task EachExportFormatInTheColumnsMenuWritesItsFileWithTheGridsValues()
    {
        var dialogs = DispatchProxy.Create<IDialogService, DataGridExportTests.Answering>();
        // The grid shows Alpha's author and, in Status, its two issues ("Needs DD" and "+1").
        var alpha = NewSong("Alpha", 1990);
        alpha.PackageAuthor = "Charter";
        alpha.QualityIssues = [SongIssueType.NoDynamicDifficulty, SongIssueType.MissingShowlights];
        using var host = new SongManagerHost(songs: [alpha, NewSong("Beta", 2005)],
            services: s => s.AddSingleton(dialogs));
        var view = host.ShowView();
        view.SongListMaster.SelectedItem = null;
        var columns = view.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Columns"));
        var menu = (MenuFlyout)columns.Flyout!;
        menu.ShowAt(columns);
        var export = menu.Items.OfType<MenuItem>().Single(m => Equals(m.Header, "Export"));
        string folder = TestWorkFolder.NewFolder();

        foreach (var (format, file) in new[] { ("CSV", "grid.csv"), ("HTML", "grid.html"), ("JSON", "grid.json"), ("XML", "grid.xml"), ("IGNITION", "import.json") })
        {
            string path = Path.Combine(folder, file);
            ((DataGridExportTests.Answering)(object)dialogs).SavePath = path;
            var item = export.Items.OfType<MenuItem>().Single(m => Equals(m.CommandParameter, format));
            item.Command!.Execute(item.CommandParameter);
            await WaitUntil(() => File.Exists(path) && new FileInfo(path).Length > 0);
            Assert.Contains("Alpha", File.ReadAllText(path));
            Assert.Contains("Beta", File.ReadAllText(path));
            Assert.Contains("Charter", File.ReadAllText(path));
        }
        menu.Hide();
        var csv = File.ReadAllLines(Path.Combine(folder, "grid.csv")).Skip(1).Select(l => l.Split(';')).ToList();
        var row = csv.Single(r => r.Contains("Charter"));
        Assert.Equal("2", row[Array.IndexOf(csv[0], "Status")]);
    }
}
