// Stand-in for the DataGrid extensions library: per-column summaries, worked out over the rows the
// grid's view shows and displayed in a footer row under each column.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Avalonia.Controls;

public enum DataGridSummaryScope
{
    /// <summary>All rows of the grid's view (the top of any grouping).</summary>
    HierarchicalRoot,
}

public sealed class DataGridCustomSummaryDescription
{
    public DataGridSummaryScope Scope { get; set; }

    /// <summary>Works out the summary from the rows in scope and the column; null shows nothing.</summary>
    public Func<IEnumerable, DataGridColumn, object?>? CalculateFunc { get; set; }
}

internal static class DataGridSummaries
{
    private static readonly AttachedProperty<ObservableCollection<DataGridCustomSummaryDescription>?> SummariesProperty =
        AvaloniaProperty.RegisterAttached<DataGridColumn, ObservableCollection<DataGridCustomSummaryDescription>?>(
            "Summaries", typeof(DataGridSummaries));

    // Grids whose template comes after this point get the footer row when a column has summaries.
    static DataGridSummaries() =>
        TemplatedControl.TemplateAppliedEvent.AddClassHandler<DataGrid>((grid, e) => DataGridSummaryRow.Install(grid, e));

    internal static ObservableCollection<DataGridCustomSummaryDescription> Get(DataGridColumn column)
    {
        if (column.GetValue(SummariesProperty) is { } summaries) return summaries;
        summaries = new ObservableCollection<DataGridCustomSummaryDescription>();
        column.SetValue(SummariesProperty, summaries);
        return summaries;
    }

    internal static bool Has(DataGridColumn column) => column.GetValue(SummariesProperty) is { Count: > 0 };
}

/// <summary>
/// The footer row: one text per column with summaries, placed under that column's header and
/// worked out again whenever the view's rows, or a value of one of them, change.
/// </summary>
internal sealed class DataGridSummaryRow : Panel
{
    private readonly DataGrid _grid;
    private readonly Panel _headers;
    private readonly Dictionary<DataGridColumn, TextBlock> _cells = new();
    private readonly Dictionary<DataGridColumn, Rect> _places = new();
    private INotifyCollectionChanged? _view;
    private List<INotifyPropertyChanged> _rows = new();
    private bool _pending;

    private DataGridSummaryRow(DataGrid grid, Panel headers)
    {
        _grid = grid;
        _headers = headers;
        ClipToBounds = true;
    }

    internal static void Install(DataGrid grid, TemplateAppliedEventArgs e)
    {
        if (!grid.Columns.Any(DataGridSummaries.Has)
            || e.NameScope.Find<Control>("PART_RowsPresenter")?.GetVisualParent() is not Grid host
            || e.NameScope.Find<Panel>("PART_ColumnHeadersPresenter") is not { } headers)
            return;
        var row = new DataGridSummaryRow(grid, headers);
        host.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(row, host.RowDefinitions.Count - 1);
        Grid.SetColumnSpan(row, Math.Max(1, host.ColumnDefinitions.Count));
        host.Children.Add(row);
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _grid.PropertyChanged += OnGridPropertyChanged;
        _grid.Columns.CollectionChanged += OnRowsChanged;
        LayoutUpdated += OnLayoutUpdated;
        WatchView();
        Schedule();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _grid.PropertyChanged -= OnGridPropertyChanged;
        _grid.Columns.CollectionChanged -= OnRowsChanged;
        LayoutUpdated -= OnLayoutUpdated;
        if (_view is not null) _view.CollectionChanged -= OnRowsChanged;
        _view = null;
        WatchRows(Array.Empty<object>());
    }

    private void OnGridPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != DataGrid.CollectionViewProperty) return;
        WatchView();
        Schedule();
    }

    private void WatchView()
    {
        if (_view is not null) _view.CollectionChanged -= OnRowsChanged;
        _view = _grid.CollectionView as INotifyCollectionChanged;
        if (_view is not null) _view.CollectionChanged += OnRowsChanged;
    }

    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Schedule();

    private void OnRowValueChanged(object? sender, PropertyChangedEventArgs e) => Schedule();

    // The summed rows are watched, so an edited value (a new rating) shows in the sums.
    private void WatchRows(IEnumerable rows)
    {
        foreach (var row in _rows) row.PropertyChanged -= OnRowValueChanged;
        _rows = rows.OfType<INotifyPropertyChanged>().ToList();
        foreach (var row in _rows) row.PropertyChanged += OnRowValueChanged;
    }

    // Row changes often come in bursts (a scan adds songs one by one), so the sums run once after them.
    private void Schedule()
    {
        if (_pending) return;
        _pending = true;
        Dispatcher.UIThread.Post(Recalculate, DispatcherPriority.Background);
    }

    private void Recalculate()
    {
        _pending = false;
        Children.Clear();
        _cells.Clear();
        _places.Clear();
        IEnumerable rows = (IEnumerable?)_grid.CollectionView ?? Array.Empty<object>();
        WatchRows(rows);
        foreach (var column in _grid.Columns.Where(DataGridSummaries.Has))
        {
            var texts = DataGridSummaries.Get(column)
                .Select(s => s.CalculateFunc?.Invoke(rows, column))
                .Where(v => v is not null)
                .Select(v => Convert.ToString(v, CultureInfo.CurrentCulture));
            var cell = new TextBlock
            {
                Text = string.Join("  ", texts),
                Margin = new Thickness(8, 4),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _cells[column] = cell;
            Children.Add(cell);
        }
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double height = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            height = Math.Max(height, child.DesiredSize.Height);
        }
        return new Size(0, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var (column, cell) in _cells)
        {
            cell.Arrange(_places.TryGetValue(column, out var place)
                ? new Rect(place.X, 0, place.Width, finalSize.Height)
                : default);
        }
        return finalSize;
    }

    // The texts follow their columns' headers (width, order, horizontal scroll); a new arrange is
    // asked for only when a header has moved, so layout settles.
    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        bool moved = false;
        foreach (var column in _cells.Keys)
        {
            var header = _headers.Children.OfType<DataGridColumnHeader>().FirstOrDefault(h =>
                h.IsVisible && (ReferenceEquals(h.Content, column.Header) || Equals(h.Content, column.Header)));
            Rect place = default;
            if (column.IsVisible && header?.TranslatePoint(default, this) is { } at)
                place = new Rect(at.X, 0, header.Bounds.Width, 0);
            if (_places.TryGetValue(column, out var old) && old == place) continue;
            _places[column] = place;
            moved = true;
        }
        if (moved) InvalidateArrange();
    }
}
