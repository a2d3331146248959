/*
 * Renders rows as a styled HTML table and saves it where the user chooses. The page embeds the
 * HtmlStyle stylesheet, a header row of column titles, and one row per item, with every other row
 * marked class 'alt'. All header and cell text is HTML-encoded. The file is written as UTF-16 and
 * the containing folder is offered afterward. An IOException is logged instead of thrown.
 */
using Avalonia.Platform.Storage;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text;

namespace OBVERA.LocalTools.DataGridExport;

public class HtmlDataGridExport : ExportStrategy
{
    private readonly ILoggingService logger;
    private readonly AppSettings appSettings;
    private readonly IDialogService dialogService;

    public HtmlDataGridExport(ILoggingService logger, AppSettings appSettings, IDialogService dialogService)
    {
        this.logger = logger;
        this.appSettings = appSettings;
        this.dialogService = dialogService;
    }

    public override async Task ExecuteAsync(List<DataGridColumnConfig> visibleColumns, IList<IExportableData> rows)
    {
        string pathToFile = await dialogService.ShowSaveFileDialogAsync("Save HTML export", new FilePickerFileType("HTML") { Patterns = ["*.html"] });
        // An empty path means no file was chosen, so the export stops before any markup is built.
        if (pathToFile == string.Empty)
        {
            return;
        }

        StringBuilder sb = new();
        sb.AppendLine("<html><head>");
        sb.AppendLine("<title>OBVERA Songs</title>");
        sb.AppendLine("<style>");
        sb.AppendLine(HtmlStyle);
        sb.AppendLine("</style>");
        sb.AppendLine("</head><body>");

        // Every rule in HtmlStyle is scoped by the CFMGrid id, so the id and the stylesheet must
        // change together.
        sb.AppendLine("<table id='CFMGrid'>");

        // Table header (HTML-encode header text)
        sb.AppendLine("<tr>");
        // Header cells are joined by tabs, and Trim only strips whitespace from the ends of the
        // joined line.
        sb.AppendLine(string.Join('\t', visibleColumns.Select(c => $"<th>{WebUtility.HtmlEncode(c.Header)}</th>")).Trim());
        sb.AppendLine("</tr>");

        // Data with alternating colors (encode each cell value)
        bool alternate = false;
        foreach (IExportableData item in rows)
        {
            // The flag starts false, so the first data row has no class and rows 2, 4, 6 and so on
            // get 'alt'.
            sb.AppendLine($"<tr{(alternate ? " class='alt'>" : ">")}");
            IEnumerable<string> values = GetValueByPropertyName(visibleColumns, item);
            // Cells follow visibleColumns order, and missing values arrive as empty strings,
            // giving empty cells.
            sb.AppendLine(string.Join("", values.Select(c => $"<td>{WebUtility.HtmlEncode(c)}</td>")));
            sb.AppendLine("</tr>");
            alternate = !alternate;
        }

        sb.AppendLine("</table>");
        sb.AppendLine("</body></html>");

        // Save file
        try
        {
            await using var file = new StreamWriter(pathToFile, false, Encoding.Unicode);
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
    /// Rules for the table, its cells, its header cells and its alt rows, all selected through the
    /// CFMGrid id.
    /// </summary>
    const string HtmlStyle =
        "#CFMGrid {\n" +
        "    font-family: \"Trebuchet MS\", Arial, Helvetica, sans-serif;\n" +
        "    width: 100%;\n" +
        "    border-collapse: collapse;\n" +
        "    color: #FFFFFF;\n" +
        "    text-align: center;\n" +
        "}\n" +
        "\n" +
        "#CFMGrid td {\n" +
        "    font-size: 1em;\n" +
        "    padding: 3px 7px 2px 7px;\n" +
        "    background-color: #283e4d;\n" +
        "}\n" +
        "\n" +
        "#CFMGrid th {\n" +
        "    font-size: 1.2em;\n" +
        "    padding-top: 5px;\n" +
        "    padding-bottom: 4px;\n" +
        "    color: #ffffff;\n" +
        "    background-color: #1F2D3A;\n" +
        "    border-bottom: 1px solid rgb(30, 139, 195);\n" +
        "}\n" +
        "\n" +
        "#CFMGrid tr.alt td { background-color: rgb(34, 49, 63); }";
}
