/*
 * Exports the visible grid rows as plain text: a comma-separated header line, then a BBCode LIST
 * block with one [*] item per row. The text is shown in a dialog on the "MainHost" dialog host.
 */
using OBVERA.Core.DataGrid;
using OBVERA.Core.Interfaces;
using DialogHostAvalonia;
using System.Linq;
using System.Text;

namespace OBVERA.LocalTools.DataGridExport;

public class BbCodeDataGridExport : ExportStrategy
{
    #region Methods

    public override async Task ExecuteAsync(List<DataGridColumnConfig> visibleColumns, IList<IExportableData> items)
    {
        var sb = new StringBuilder();

        // Headers line
        sb.AppendLine(string.Join(", ", visibleColumns.Select(c => c.Header)));

        // Start BBCode list
        sb.AppendLine($"[LIST={items.Count}]");

        foreach (var entry in items)
        {
            var values = GetValueByPropertyName(visibleColumns, entry);
            sb.AppendLine($"[*]{string.Join(", ", values)}");
        }

        sb.AppendLine("[/LIST]");

        await DialogHost.Show(sb.ToString(), "MainHost");
    }

    #endregion
}
