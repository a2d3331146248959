using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace OBVERA.Plugins.Ignition;

public partial class IgnitionView : UserControl
{
    /// <summary>
    /// Avalonia code-behind; layout comes from IgnitionView.axaml.
    /// </summary>
    public IgnitionView()
    {
        // Must run first, before any control is touched.
        InitializeComponent();

        // The tab strip, the saved rail and the list cells use the templates built in code.
        TabStrip.ItemsPanel = TabsPanelTemplate;
        TabStrip.ItemTemplate = TabTemplate;
        SavedRail.ItemTemplate = RemoteRowTemplate;
        SetCells(UpdatesGrid, UpdateTitleTemplate, UpdateChipTemplate, null, UpdateVersionTemplate, UpdateActionsTemplate);
        SetCells(SavedGrid, RemoteIdentityTemplate, null, null, null, null, RemoteActionsTemplate);
        SetCells(RecommendedGrid, RemoteIdentityTemplate, null, null, null, RemoteActionsTemplate);
        SetCells(LocalGrid, LocalTitleTemplate);
        SetCells(MatchedGrid, MatchedTemplate);
    }

    /// <summary>Gives the grid's template columns, in order, the cell templates given; null skips a column.</summary>
    private static void SetCells(DataGrid grid, params IDataTemplate?[] cells)
    {
        for (var i = 0; i < cells.Length; i++)
            if (cells[i] is { } cell)
                ((DataGridTemplateColumn)grid.Columns[i]).CellTemplate = cell;
    }
}
