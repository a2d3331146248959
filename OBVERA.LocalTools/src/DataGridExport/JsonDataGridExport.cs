/*
 * Serializes the visible-column values of each row as an indented JSON array, one object per row
 * keyed by property name, then saves it where the user chooses. The file is UTF-16; afterward the
 * folder is offered, and an IOException is logged.
 */
using Avalonia.Platform.Storage;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Text.Json;

namespace OBVERA.LocalTools.DataGridExport;

public class JsonDataGridExport : ExportStrategy
{
    private readonly ILoggingService logger;
    private readonly AppSettings appSettings;
    private readonly IDialogService dialogService;

    public JsonDataGridExport(ILoggingService logger, AppSettings appSettings, IDialogService dialogService)
    {
        this.logger = logger;
        this.appSettings = appSettings;
        this.dialogService = dialogService;
    }

    public override async Task ExecuteAsync(List<DataGridColumnConfig> visibleColumns, IList<IExportableData> rows)
    {
        string pathToFile = await dialogService.ShowSaveFileDialogAsync("Save JSON export", new FilePickerFileType("json") { Patterns = ["*.json"] });
        if (pathToFile == string.Empty)
        {
            return;
        }

        // GetSelectedProperties yields one dictionary per row with missing values set to empty
        // strings. Object values are serialized by their runtime type, so a number stays a JSON
        // number.
        string json = JsonSerializer.Serialize(
            GetSelectedProperties(visibleColumns, rows),
            new JsonSerializerOptions { WriteIndented = true }
        );

        try
        {
            await using StreamWriter file = new(pathToFile, false, Encoding.Unicode);
            await file.WriteAsync(json);
            logger.Log(LogLevel.Information, $"{appSettings.CurrentDataGrid} data saved to:{pathToFile}");
            await dialogService.PromptOpenFolderDialogAsync(Path.GetDirectoryName(pathToFile));
        }
        catch (IOException ex)
        {
            logger.Log(LogLevel.Error, ex.Message);
        }
    }
}
