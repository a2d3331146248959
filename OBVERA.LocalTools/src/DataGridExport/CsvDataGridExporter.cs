/*
 * Writes the visible columns of the given rows to a semicolon-separated CSV file that the user
 * picks. The whole text is built in memory first: a sep= line, a header row, then one line per
 * item. Every field goes through CsvField for quoting and formula neutralizing. The result is
 * written as UTF-16 (Encoding.Unicode), after which the user is offered the containing folder. An
 * IOException is logged, not rethrown.
 */
using Avalonia.Platform.Storage;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text;

namespace OBVERA.LocalTools.DataGridExport;

public class CsvDataGridExporter : ExportStrategy
{
    private readonly ILoggingService logger;
    private readonly IDialogService dialogService;
    private readonly AppSettings appSettings;

    public CsvDataGridExporter(ILoggingService logger, IDialogService dialogService, AppSettings appSettings)
    {
        this.logger = logger;
        this.dialogService = dialogService;
        this.appSettings = appSettings;
    }

    public override async Task ExecuteAsync(List<DataGridColumnConfig> visibleColumns, IList<IExportableData> items)
    {
        string pathToFile = await dialogService.ShowSaveFileDialogAsync("Save CSV export", new FilePickerFileType("CSV") { Patterns = ["*.csv"] });
        // An empty path means the dialog gave no file, so nothing is built or written.
        if (pathToFile == string.Empty)
        {
            return;
        }

        StringBuilder sb = new();

        // the "sep=" line tells Excel which separator the file uses
        const char csvSep = ';';
        sb.AppendLine($"sep={csvSep}");

        // Header (escape each value)
        sb.AppendLine(string.Join(csvSep, visibleColumns.Select(c => CsvField(c.Header, csvSep))));

        // Data rows (escape each value)
        foreach (IExportableData item in items)
        {
            // Values come back in visibleColumns order, so each field lines up with its header.
            IEnumerable<string> values = GetValueByPropertyName(visibleColumns, item);
            string quoted = string.Join(csvSep, values.Select(v => CsvField(v, csvSep)));
            sb.AppendLine($"{quoted}");
        }

        try
        {
            await using StreamWriter file = new(pathToFile, false, Encoding.Unicode);
            await file.WriteAsync(sb.ToString());
            logger.Log(LogLevel.Information, $"{appSettings.CurrentDataGrid} data saved to:{pathToFile}");
            await dialogService.PromptOpenFolderDialogAsync(Path.GetDirectoryName(pathToFile));
        }
        catch (IOException ex)
        {
            logger.Log(LogLevel.Error, ex.Message);
        }
    }

    /// <summary>
    /// Example: CsvField("=1;2", ';') first becomes "'=1;2", then holds ';', so it is returned
    /// wrapped in double quotes. A null value gives an empty, unquoted field.
    /// </summary>
    internal static string CsvField(string? value, char separator)
    {
        value ??= string.Empty;

        // Neutralize spreadsheet formula injection: a cell starting with one of these characters
        // is prefixed with a quote to force text.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            value = "'" + value;
        }

        // The check runs after the prefix step, so the added apostrophe ends up inside the quotes.
        // Inner double quotes are doubled, as CSV requires.
        if (value.IndexOfAny(new[] { separator, '"', '\r', '\n' }) >= 0)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        return value;
    }
}
