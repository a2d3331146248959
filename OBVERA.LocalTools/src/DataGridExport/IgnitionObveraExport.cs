/*
 * Ignores visibleColumns and builds each entry from four fixed Song properties. Rows that are not
 * Song are skipped. The JSON is indented, and the log line reports how many songs were written,
 * which can be fewer than the rows passed in.
 */
using Avalonia.Platform.Storage;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace OBVERA.LocalTools.DataGridExport;

/// <summary>
/// Exports the songs as an Ignition4 import file: an object holding a <c>dgvSongsMaster</c> array
/// of song metadata objects, written as UTF-8 without BOM.
/// </summary>
public class IgnitionObveraExport : ExportStrategy
{
    private readonly ILoggingService logger;
    private readonly IDialogService dialogService;

    public IgnitionObveraExport(ILoggingService logger, IDialogService dialogService)
    {
        this.logger = logger;
        this.dialogService = dialogService;
    }

    public override async Task ExecuteAsync(List<DataGridColumnConfig> visibleColumns, IList<IExportableData> rows)
    {
        string pathToFile = await dialogService.ShowSaveFileDialogAsync("Save Ignition4 import file", new FilePickerFileType("json") { Patterns = ["*.json"] });
        if (pathToFile == string.Empty)
        {
            return;
        }

        // OfType drops non-Song rows. The key names are fixed here and do not depend on the grid's
        // column configuration.
        var songs = rows.OfType<Song>().Select(s => new Dictionary<string, object>
        {
            ["colArtist"] = s.ArtistName.Value,
            ["colTitle"] = s.Title.Value,
            ["colAlbum"] = s.AlbumName.Value,
            ["colPackageAuthor"] = s.PackageAuthor,
        }).ToList();

        var json = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["dgvSongsMaster"] = songs
        }, new JsonSerializerOptions { WriteIndented = true });

        try
        {
            // UTF8Encoding(false) writes no byte order mark, unlike the UTF-16 files the other
            // exporters produce.
            await using var file = new StreamWriter(pathToFile, false, new UTF8Encoding(false));
            await file.WriteAsync(json);
            logger.Log(LogLevel.Information, $"{songs.Count} songs exported for Ignition4 import to:{pathToFile}");
            await dialogService.PromptOpenFolderDialogAsync(Path.GetDirectoryName(pathToFile));
        }
        catch (IOException ex)
        {
            logger.Log(LogLevel.Error, ex.Message);
        }
    }
}
