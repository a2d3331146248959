/*
 * Turns the visible-column values of each row into an XML tree and saves it where the user
 * chooses: a Root element holding one Item per row, with one child element per column. Keys are
 * encoded into legal element names, and nested dictionaries and sequences become nested elements.
 * The file is UTF-16; afterward the folder is offered, and an IOException is logged.
 */
using Avalonia.Platform.Storage;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace OBVERA.LocalTools.DataGridExport;

public class XmlDataGridExport : ExportStrategy
{
    private readonly ILoggingService logger;
    private readonly AppSettings settings;
    private readonly IDialogService dialogService;

    public XmlDataGridExport(ILoggingService logger, AppSettings appSettings, IDialogService dialogService)
    {
        this.logger = logger;
        settings = appSettings;
        this.dialogService = dialogService;
    }

    private static XElement SerializeListOfDictionaries(
      List<Dictionary<string, object>> list,
      string rootName = "Root",
      string itemName = "Item")
    {
        return new XElement(rootName,
            from dict in list
            select new XElement(itemName,
                from kvp in dict
                select SerializeKeyValue(kvp.Key, kvp.Value)
            )
        );
    }

    private static XElement SerializeKeyValue(string key, object value)
    {
        // Characters not allowed in XML names are escaped, e.g. "Album Name" becomes
        // "Album_x0020_Name", so a column key cannot make XElement throw.
        key = XmlConvert.EncodeLocalName(key);
        // A nested dictionary recurses with its own keys, each sequence item becomes a child named
        // Value, and anything else becomes element text via ToString.
        return value switch
        {
            Dictionary<string, object> nestedDict => new XElement(key,
                from kvp in nestedDict
                select SerializeKeyValue(kvp.Key, kvp.Value)
            ),
            IEnumerable<object> enumerable when value is not string => new XElement(key,
                from item in enumerable
                select SerializeKeyValue("Value", item)
            ),
            _ => new XElement(key, value.ToString() ?? string.Empty)
        };
    }

    public override async Task ExecuteAsync(List<DataGridColumnConfig> visibleColumns, IList<IExportableData> rows)
    {
        string pathToFile = await dialogService.ShowSaveFileDialogAsync("Save XML export", new FilePickerFileType("xml") { Patterns = ["*.xml"] });
        // A null path is treated like an empty one, as a cancelled dialog.
        if (string.IsNullOrEmpty(pathToFile))
        {
            return;
        }

        // ToList runs the lazy row enumeration once, before the tree is built.
        XElement xml = SerializeListOfDictionaries(GetSelectedProperties(visibleColumns, rows).ToList());

        try
        {
            await using StreamWriter file = new(pathToFile, false, Encoding.Unicode);
            await file.WriteAsync(xml.ToString());
            logger.Log(LogLevel.Information, $"{settings.CurrentDataGrid} data saved to:{pathToFile}");
            await dialogService.PromptOpenFolderDialogAsync(Path.GetDirectoryName(pathToFile));
        }
        catch (IOException ex)
        {
            logger.Log(LogLevel.Error, ex.Message);
        }
    }
}
