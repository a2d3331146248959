// Stand-in for the DataGrid extensions library: a grid's column filters as a list of descriptors,
// at most one per column. A model that owns the view filter drives the grid's collection view.
namespace Avalonia.Controls.DataGridFiltering;

public interface IFilteringModel
{
    IReadOnlyList<FilteringDescriptor> Descriptors { get; }

    /// <summary>Whether the grid's collection view is filtered by these descriptors.</summary>
    bool OwnsViewFilter { get; }

    /// <summary>Raised whenever a descriptor is added, replaced or removed.</summary>
    event EventHandler? FilteringChanged;

    /// <summary>Adds the descriptor, replacing one for the same column.</summary>
    void SetOrUpdate(FilteringDescriptor descriptor);

    /// <summary>Removes the column's descriptor; false when it had none.</summary>
    bool Remove(object columnId);

    void Clear();
}

public class FilteringModel : IFilteringModel
{
    private readonly List<FilteringDescriptor> _descriptors = new();

    public IReadOnlyList<FilteringDescriptor> Descriptors => _descriptors;

    public bool OwnsViewFilter { get; set; }

    public event EventHandler? FilteringChanged;

    public void SetOrUpdate(FilteringDescriptor descriptor)
    {
        int index = _descriptors.FindIndex(d => Equals(d.ColumnId, descriptor.ColumnId));
        if (index >= 0) _descriptors[index] = descriptor;
        else _descriptors.Add(descriptor);
        FilteringChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool Remove(object columnId)
    {
        if (_descriptors.RemoveAll(d => Equals(d.ColumnId, columnId)) == 0) return false;
        FilteringChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Clear()
    {
        if (_descriptors.Count == 0) return;
        _descriptors.Clear();
        FilteringChanged?.Invoke(this, EventArgs.Empty);
    }
}
