using System.Collections.Generic;

namespace OBVERA.Core.Interfaces.Ui;

/// <summary>Data grid export functionality (selection tracking, clipboard/CSV export).</summary>
public interface IExportableGrid
{
    void ChangeCurrentDataGridName();
    IList<IExportableData> SelectedItems { get; }
    /// <summary>
    /// Settable, unlike the other lists, so the view can replace the click selection as a whole.
    /// </summary>
    IList<IExportableData> ClickSelectedItems { get; set; }
    IList<IExportableData> AllItems { get; }
}
