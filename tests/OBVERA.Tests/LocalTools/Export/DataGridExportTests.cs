using System.Collections.ObjectModel;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DialogHostAvalonia;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.LocalTools.DataGridExport;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools.Export;

public class DataGridExportTests
{
    private const string GridName = "SongManager";

    /// <summary>Released (Year) then Charter (PackageAuthor) are shown; File is hidden.</summary>
    private static AppSettings Settings()
    {
        var settings = new AppSettings { CurrentDataGrid = GridName };
        settings.DataGridColumnConfigs[GridName] = new ObservableCollection<DataGridColumnConfig>
        {
            new() { Header = "Charter", PropertyName = nameof(Song.PackageAuthor), DisplayIndex = 2 },
            new() { Header = "File", PropertyName = nameof(Song.FileName), DisplayIndex = 1, IsVisible = false },
            new() { Header = "Released", PropertyName = nameof(Song.Year), DisplayIndex = 0 },
        };
        return settings;
    }

    /// <summary>The first song is ticked, the second is not.</summary>
    private static List<IExportableData> Songs() =>
    [
        new Song
        {
            PackageAuthor = "Alice", Year = 2001, FileName = "hidden_p.psarc", Selected = true,
            ArtistName = new("Band", "Band"), Title = new("Tune", "Tune"), AlbumName = new("Record", "Record"),
        },
        new Song { PackageAuthor = "Bob", Year = 1999, FileName = "other_p.psarc" },
    ];

    private sealed class Grid(IList<IExportableData> all) : IExportableGrid
    {
        public void ChangeCurrentDataGridName() { }
        public IList<IExportableData> SelectedItems { get; } = new List<IExportableData>();
        public IList<IExportableData> ClickSelectedItems { get; set; } = new List<IExportableData>();
        public IList<IExportableData> AllItems => all;
    }

    /// <summary>Answers every save dialog with one path and every other prompt with nothing.</summary>
    public class Answering : DispatchProxy
    {
        internal string SavePath = string.Empty;

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task<string>) ? Task.FromResult(SavePath)
            : method.ReturnType == typeof(Task) ? Task.CompletedTask
            : null;
    }

    private static T Answer<T>(string savePath)
    {
        T proxy = DispatchProxy.Create<T, Answering>();
        ((Answering)(object)proxy!).SavePath = savePath;
        return proxy;
    }

    private static DataGridExport Export(AppSettings settings, string savePath)
    {
        var dialogs = Answer<IDialogService>(savePath);
        var logger = Answer<ILoggingService>(savePath);
        return new DataGridExport(settings, new DataGridExportStrategyFactory(
            new BbCodeDataGridExport(),
            new CsvDataGridExporter(logger, dialogs, settings),
            new JsonDataGridExport(logger, settings, dialogs),
            new XmlDataGridExport(logger, settings, dialogs),
            new HtmlDataGridExport(logger, settings, dialogs),
            new IgnitionObveraExport(logger, dialogs)));
    }

    [Theory]
    [InlineData("CSV", "Released", "Charter")]
    [InlineData("HTML", "Released", "Charter")]
    [InlineData("JSON", "Year", "PackageAuthor")]
    [InlineData("XML", "Year", "PackageAuthor")]
    public async Task FileExportHoldsTheVisibleColumnsOfTheTickedSongs(string type, string firstColumn, string secondColumn)
    {
        string path = Path.Combine(TestWorkFolder.NewFolder(), "export");

        await Export(Settings(), path).ExportAsync(type, new Grid(Songs()));

        string text = File.ReadAllText(path);
        int first = text.IndexOf(firstColumn, StringComparison.Ordinal);
        int second = text.IndexOf(secondColumn, StringComparison.Ordinal);
        Assert.InRange(first, 0, second - 1);
        int year = text.IndexOf("2001", StringComparison.Ordinal);
        int author = text.IndexOf("Alice", StringComparison.Ordinal);
        Assert.InRange(year, 0, author - 1);
        Assert.DoesNotContain("hidden_p", text);
        Assert.DoesNotContain("Bob", text);
    }

    [AvaloniaFact]
    public async Task BbCodeListShowsInTheMainDialogHost()
    {
        var host = new DialogHost { Identifier = "MainHost" };
        var window = new Window { Content = host };
        window.Show();
        var songs = Songs();
        var grid = new Grid(songs);
        // A row selected in the grid is exported along with the ticked one.
        grid.SelectedItems.Add(songs[1]);

        Task export = Export(Settings(), string.Empty).ExportAsync("BB", grid);

        string nl = Environment.NewLine;
        Assert.Equal($"Released, Charter{nl}[LIST=2]{nl}[*]2001, Alice{nl}[*]1999, Bob{nl}[/LIST]{nl}", host.DialogContent);
        DialogHost.Close("MainHost");
        await export;
        Assert.False(host.IsOpen);
        window.Close();
    }

    [Fact]
    public async Task IgnitionFileListsTheExportedSongsWithItsOwnFieldsAndNoByteOrderMark()
    {
        string path = Path.Combine(TestWorkFolder.NewFolder(), "ignition.json");

        await Export(Settings(), path).ExportAsync("IGNITION", new Grid(Songs()));

        byte[] bytes = File.ReadAllBytes(path);
        Assert.Equal((byte)'{', bytes[0]);
        using var json = JsonDocument.Parse(bytes);
        var song = Assert.Single(json.RootElement.GetProperty("dgvSongsMaster").EnumerateArray());
        Assert.Equal("Band", song.GetProperty("colArtist").GetString());
        Assert.Equal("Tune", song.GetProperty("colTitle").GetString());
        Assert.Equal("Record", song.GetProperty("colAlbum").GetString());
        Assert.Equal("Alice", song.GetProperty("colPackageAuthor").GetString());
    }

    [Fact]
    public async Task ExportTypesMatchOnlyInCapitals()
    {
        await Assert.ThrowsAsync<NotSupportedException>(() =>
            Export(Settings(), string.Empty).ExportAsync("csv", new Grid(Songs())));
    }
}
