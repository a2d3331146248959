// Stand-in for the DataGrid extensions library: the filtering state a grid and its columns carry
// (model, value accessor, filter flyout, header filter button), and the grid's collection-view
// filter that a model owning it drives.
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Avalonia.Controls.DataGridFiltering;

public static class DataGridColumnFilter
{
    public static readonly AttachedProperty<IDataGridColumnValueAccessor?> ValueAccessorProperty =
        AvaloniaProperty.RegisterAttached<DataGridColumn, IDataGridColumnValueAccessor?>("ValueAccessor", typeof(DataGridColumnFilter));

    internal static readonly AttachedProperty<IFilteringModel?> FilteringModelProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, IFilteringModel?>("FilteringModel", typeof(DataGridColumnFilter));

    internal static readonly AttachedProperty<FlyoutBase?> FilterFlyoutProperty =
        AvaloniaProperty.RegisterAttached<DataGridColumn, FlyoutBase?>("FilterFlyout", typeof(DataGridColumnFilter));

    internal static readonly AttachedProperty<bool> ShowFilterButtonProperty =
        AvaloniaProperty.RegisterAttached<DataGridColumn, bool>("ShowFilterButton", typeof(DataGridColumnFilter));

    // The grid's handler on its model, kept so it can be taken off when the model changes.
    private static readonly AttachedProperty<EventHandler?> ModelHandlerProperty =
        AvaloniaProperty.RegisterAttached<DataGrid, EventHandler?>("ModelHandler", typeof(DataGridColumnFilter));

    // The column's own header template, which the filter-button header wraps.
    private static readonly AttachedProperty<IDataTemplate?> OwnHeaderTemplateProperty =
        AvaloniaProperty.RegisterAttached<DataGridColumn, IDataTemplate?>("OwnHeaderTemplate", typeof(DataGridColumnFilter));

    private static readonly Geometry FunnelIcon = Geometry.Parse("M0,0 L10,0 L6,5 L6,10 L4,9 L4,5 Z");

    static DataGridColumnFilter()
    {
        FilteringModelProperty.Changed.AddClassHandler<DataGrid>(OnFilteringModelChanged);
        ShowFilterButtonProperty.Changed.AddClassHandler<DataGridColumn>(OnShowFilterButtonChanged);
        // A new items source brings a new view, which takes the model's filter over.
        DataGrid.CollectionViewProperty.Changed.AddClassHandler<DataGrid>((grid, _) => ApplyViewFilter(grid));
    }

    public static void SetValueAccessor(DataGridColumn column, IDataGridColumnValueAccessor? accessor) =>
        column.SetValue(ValueAccessorProperty, accessor);

    public static IDataGridColumnValueAccessor? GetValueAccessor(DataGridColumn column) =>
        column.GetValue(ValueAccessorProperty);

    private static void OnFilteringModelChanged(DataGrid grid, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.OldValue is IFilteringModel old)
        {
            if (grid.GetValue(ModelHandlerProperty) is { } handler) old.FilteringChanged -= handler;
            grid.ClearValue(ModelHandlerProperty);
            if (old.OwnsViewFilter && grid.CollectionView is { } view) view.Filter = null;
        }
        if (e.NewValue is IFilteringModel model)
        {
            EventHandler handler = (_, _) => ApplyViewFilter(grid);
            model.FilteringChanged += handler;
            grid.SetValue(ModelHandlerProperty, handler);
        }
        ApplyViewFilter(grid);
    }

    /// <summary>Filters the grid's view to the rows that pass every descriptor of a model owning the view filter.</summary>
    private static void ApplyViewFilter(DataGrid grid)
    {
        if (grid.GetValue(FilteringModelProperty) is not { OwnsViewFilter: true } model || grid.CollectionView is not { } view)
            return;
        var active = model.Descriptors.ToArray();
        // A new delegate each time, so the view refreshes even when the filter was set before.
        view.Filter = active.Length == 0 ? null : item => active.All(d => d.Matches(item));
    }

    private static void OnShowFilterButtonChanged(DataGridColumn column, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.NewValue is true)
        {
            var own = column.HeaderTemplate;
            column.SetValue(OwnHeaderTemplateProperty, own);
            column.HeaderTemplate = new FuncDataTemplate<object?>((header, _) => BuildHeader(column, header, own));
        }
        else
        {
            column.HeaderTemplate = column.GetValue(OwnHeaderTemplateProperty);
            column.ClearValue(OwnHeaderTemplateProperty);
        }
    }

    /// <summary>The header content (through the column's own template) with a filter button after it.</summary>
    private static Control BuildHeader(DataGridColumn column, object? header, IDataTemplate? own)
    {
        var button = new Button
        {
            Content = new PathIcon { Data = FunnelIcon, Width = 10, Height = 10 },
            Padding = new Thickness(3),
            Margin = new Thickness(4, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, "Filter");
        button.Click += (_, e) =>
        {
            e.Handled = true;
            if (column.GetValue(FilterFlyoutProperty) is not { } flyout) return;
            if (flyout is DataGridDistinctValueFilterFlyout distinct)
                distinct.Bind(column, button.FindAncestorOfType<DataGrid>());
            flyout.ShowAt(button);
        };
        var panel = new DockPanel();
        DockPanel.SetDock(button, Dock.Right);
        panel.Children.Add(button);
        panel.Children.Add(new ContentControl
        {
            Content = header,
            ContentTemplate = own,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return panel;
    }
}
