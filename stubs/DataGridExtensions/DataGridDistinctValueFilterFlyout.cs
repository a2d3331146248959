// Stand-in for the DataGrid extensions library: a checklist flyout of a column's distinct values;
// the ticked values become the column's "In" filter on the grid's filtering model.
using System.Collections;
using System.Globalization;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace Avalonia.Controls.DataGridFiltering;

public class DataGridDistinctValueFilterFlyout : Flyout
{
    private DataGridColumn? _column;
    private DataGrid? _grid;
    private List<Option> _options = new();
    private readonly ListBox _list;
    private readonly CheckBox _all;

    public DataGridDistinctValueFilterFlyout()
    {
        _list = new ListBox
        {
            MaxHeight = 320,
            MinWidth = 200,
            // A container let go when Fill() sets the items again is handed no option.
            ItemTemplate = new FuncDataTemplate<Option?>((option, _) =>
            {
                var box = new CheckBox { Content = option?.Text, IsChecked = option?.IsChecked };
                box.IsCheckedChanged += (_, _) => option?.IsChecked = box.IsChecked == true;
                return box;
            }),
        };
        _all = new CheckBox { Content = "(Select all)" };
        _all.Click += (_, _) =>
        {
            foreach (var option in _options) option.IsChecked = _all.IsChecked == true;
            _list.ItemsSource = null;
            _list.ItemsSource = _options;
        };
        var ok = new Button { Content = "OK", IsDefault = true };
        var clear = new Button { Content = "Clear" };
        ok.Click += (_, _) => Apply(clearing: false);
        clear.Click += (_, _) => Apply(clearing: true);

        Content = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                _all,
                _list,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { clear, ok },
                },
            },
        };
        Opening += (_, _) => Fill();
    }

    /// <summary>How a value is shown in the list.</summary>
    public Func<object?, string> DisplayFormatter { get; set; } = v => Convert.ToString(v, CultureInfo.CurrentCulture) ?? "";

    /// <summary>The column (and its grid) the next opening lists.</summary>
    internal void Bind(DataGridColumn column, DataGrid? grid)
    {
        _column = column;
        _grid = grid;
    }

    /// <summary>Lists the column's distinct values over all the grid's rows, ticked as the current filter has them.</summary>
    private void Fill()
    {
        _options = new List<Option>();
        if (_column is not null && _grid is not null && DataGridColumnFilter.GetValueAccessor(_column) is { } accessor)
        {
            var rows = _grid.CollectionView?.SourceCollection ?? _grid.ItemsSource ?? Array.Empty<object>();
            var current = _grid.FilteringModel?.Descriptors.FirstOrDefault(d => Equals(d.ColumnId, _column));
            var seen = new HashSet<object?>();
            foreach (object? row in rows)
            {
                var value = accessor.GetValue(row);
                if (seen.Add(value ?? NullKey))
                    _options.Add(new Option(value, DisplayFormatter(value)));
            }
            foreach (var option in _options)
                option.IsChecked = current is not { Operator: FilteringOperator.In } || current.MatchesValue(option.Value);
            _options.Sort((a, b) => string.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase));
        }
        _all.IsChecked = _options.All(o => o.IsChecked);
        _list.ItemsSource = _options;
    }

    private void Apply(bool clearing)
    {
        if (_column is not null && _grid?.FilteringModel is { } model)
        {
            // Everything ticked is the same as no filter.
            if (clearing || _options.All(o => o.IsChecked))
                model.Remove(_column);
            else
                model.SetOrUpdate(new FilteringDescriptor(_column, FilteringOperator.In, _column.Header?.ToString(), null,
                    _options.Where(o => o.IsChecked).Select(o => o.Value).ToArray(), null, CultureInfo.CurrentCulture));
        }
        Hide();
    }

    private static readonly object NullKey = new();

    private sealed class Option(object? value, string text)
    {
        public object? Value { get; } = value;
        public string Text { get; } = text;
        public bool IsChecked { get; set; }
    }
}
