using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Core.DataGrid;

/// <summary>
/// A working copy of a column's config for the table options dialog; nothing reaches the real
/// config until ApplyTo.
/// </summary>
public class EditableColumnConfig : ObservableObject
{
    public string Header { get; init; } = string.Empty;
    public int DisplayIndex { get => field; set => SetProperty(ref field, value); }
    public double Width { get => field; set => SetProperty(ref field, value); }
    public bool IsVisible { get => field; set => SetProperty(ref field, value); }
    /// <summary>A locked column (the selection column) is always shown.</summary>
    public bool IsLocked { get; init; }

    public static EditableColumnConfig FromConfig(DataGridColumnConfig config, bool isSelectedColumn) => new()
    {
        Header = config.Header,
        DisplayIndex = config.DisplayIndex,
        Width = config.Width,
        // A locked column is shown whatever its saved visibility says.
        IsVisible = isSelectedColumn || config.IsVisible,
        IsLocked = isSelectedColumn,
    };

    public void ApplyTo(DataGridColumnConfig config)
    {
        config.DisplayIndex = DisplayIndex;
        config.Width = Width;
        config.IsVisible = IsLocked || IsVisible;
    }
}
