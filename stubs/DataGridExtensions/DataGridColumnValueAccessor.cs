// Stand-in for the DataGrid extensions library: how a column reads the value its filter tests.
namespace Avalonia.Controls.DataGridFiltering;

public interface IDataGridColumnValueAccessor
{
    object? GetValue(object? item);
}

public sealed class DataGridColumnValueAccessor<TItem, TValue>(Func<TItem, TValue> getter) : IDataGridColumnValueAccessor
{
    /// <summary>The getter's value for an item of the row type; null for any other item.</summary>
    public object? GetValue(object? item) => item is TItem row ? getter(row) : null;
}
