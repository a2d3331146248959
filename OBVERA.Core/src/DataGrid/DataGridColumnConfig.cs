using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Core.DataGrid;

/// <summary>
/// The saved state of one grid column, matched to the column by Header. Observable, so a grid
/// can follow changes made elsewhere (the table options dialog, a preset).
/// </summary>
public class DataGridColumnConfig : ObservableObject
{
    public string Header { get => field; set => SetProperty(ref field, value); } = string.Empty;
    /// <summary>The bound property's name (or the header when the column has no binding).</summary>
    public string PropertyName { get => field; set => SetProperty(ref field, value); } = string.Empty;
    public int DisplayIndex { get => field; set => SetProperty(ref field, value); }
    /// <summary>0 means auto width; anything under 10 is not applied.</summary>
    public double Width { get => field; set => SetProperty(ref field, value); }
    public bool IsVisible { get => field; set => SetProperty(ref field, value); } = true;
}
