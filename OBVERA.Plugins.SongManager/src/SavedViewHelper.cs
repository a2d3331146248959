using OBVERA.Core.DataGrid;
using OBVERA.Core.Entities;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// The saved views list: names compare ignoring case, and a view keeps its own copy of the
/// column layout so later changes to the grid don't alter it.
/// </summary>
internal static class SavedViewHelper
{
    public static SavedView? Find(IEnumerable<SavedView> views, string name) =>
        views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    public static SongManagerFilterState GetFilter(SavedView view) => SongManagerFilterState.Deserialize(view.Filter);

    public static IReadOnlyList<DataGridColumnConfig>? GetColumns(SavedView view) => view.Columns?.Select(Copy).ToList();

    /// <summary>
    /// Saves under <paramref name="name"/>, replacing a view of that name (which keeps its stored
    /// name); null when the name is blank.
    /// </summary>
    public static SavedView? Save(List<SavedView> views, string name, SongManagerFilterState filter, string? searchText,
        IReadOnlyList<DataGridColumnConfig>? columns, string? sortColumn, bool? sortAscending)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var view = Find(views, name);
        if (view is null)
        {
            view = new SavedView { Name = name.Trim() };
            views.Add(view);
        }

        view.Filter = filter.Serialize();
        view.SearchText = string.IsNullOrEmpty(searchText) ? null : searchText;
        view.Columns = columns?.Select(Copy).ToList();
        view.SortColumn = sortColumn;
        view.SortAscending = sortAscending;
        return view;
    }

    /// <summary>False when no view has the old name or another view already has the new one.</summary>
    public static bool Rename(List<SavedView> views, string oldName, string newName)
    {
        var view = Find(views, oldName);
        if (view is null || string.IsNullOrWhiteSpace(newName)) return false;
        var taken = Find(views, newName);
        if (taken is not null && !ReferenceEquals(taken, view)) return false;
        view.Name = newName.Trim();
        return true;
    }

    public static bool Delete(List<SavedView> views, string name) =>
        Find(views, name) is { } view && views.Remove(view);

    private static DataGridColumnConfig Copy(DataGridColumnConfig c) => new()
    {
        Header = c.Header, PropertyName = c.PropertyName, Width = c.Width, DisplayIndex = c.DisplayIndex, IsVisible = c.IsVisible,
    };
}
