/*
 * Wraps each column config in an EditableColumnConfig so column visibility, order and width can be
 * edited in a dialog. LoadColumns fills Columns sorted by display index and records the header
 * order the configs arrived in. Commands change visibility only on unlocked columns, swap the
 * selected column with a neighbour, or reset visibility, order and width. Apply and Cancel return
 * control through the OnApply and OnCancel callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OBVERA.Core.DataGrid;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace OBVERA.UserInterface.ViewModels;

public partial class TableOptionsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Headers that ResetToDefaults hides when IsVisibleByDefault is null.
    /// </summary>
    private static readonly HashSet<string> HiddenByDefault = new(["DLC Key", "AppID", "Tones", "Tags", "Tuning"]);

    [ObservableProperty] private ObservableCollection<EditableColumnConfig> columns = new();
    [ObservableProperty] private EditableColumnConfig? selectedColumn;
    [ObservableProperty] private string dataGridName = string.Empty;

    /// <summary>
    /// Header order from the last LoadColumns call; ResetToDefaults uses it only when DefaultOrder
    /// is null.
    /// </summary>
    private List<string> _defaultOrder = [];

    public void LoadColumns(ObservableCollection<DataGridColumnConfig> configs, string dataGridName)
    {
        DataGridName = dataGridName;
        Columns.Clear();

        // Captured before sorting, so it keeps the incoming collection order rather than the
        // display order.
        _defaultOrder = configs.Select(c => c.Header).ToList();

        foreach (DataGridColumnConfig cfg in configs.OrderBy(c => c.DisplayIndex))
        {
            // Only the column headed "Selected" gets this flag.
            bool selectedColumn = cfg.Header == "Selected";
            Columns.Add(EditableColumnConfig.FromConfig(cfg, selectedColumn));
        }

        if (Columns.Count > 0)
        {
            SelectedColumn = Columns[0];
        }
    }

    [RelayCommand]
    private void Apply()
    {
        OnApply?.Invoke(this);
    }

    [RelayCommand]
    private void Cancel()
    {
        OnCancel?.Invoke();
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var col in Columns)
        {
            if (!col.IsLocked)
            {
                col.IsVisible = true;
            }
        }
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var col in Columns)
        {
            if (!col.IsLocked)
            {
                col.IsVisible = false;
            }
        }
    }

    [RelayCommand]
    private void MoveUp()
    {
        if (SelectedColumn == null)
        {
            return;
        }

        int idx = Columns.IndexOf(SelectedColumn);
        if (idx <= 0)
        {
            return;
        }

        EditableColumnConfig prev = Columns[idx - 1];
        int prevIdx = prev.DisplayIndex;
        int selIdx = SelectedColumn.DisplayIndex;

        // The display indexes are swapped rather than renumbered, so gaps survive: indexes 3 and 7
        // become 7 and 3. Moving the item afterwards keeps list position in step with
        // DisplayIndex.
        SelectedColumn.DisplayIndex = prevIdx;
        prev.DisplayIndex = selIdx;

        Columns.Move(idx, idx - 1);
    }

    [RelayCommand]
    private void MoveDown()
    {
        if (SelectedColumn == null)
        {
            return;
        }

        int idx = Columns.IndexOf(SelectedColumn);
        // A negative index means the selected column is no longer in the list.
        if (idx < 0 || idx >= Columns.Count - 1)
        {
            return;
        }

        EditableColumnConfig next = Columns[idx + 1];
        int nextIdx = next.DisplayIndex;
        int selIdx = SelectedColumn.DisplayIndex;

        SelectedColumn.DisplayIndex = nextIdx;
        next.DisplayIndex = selIdx;

        Columns.Move(idx, idx + 1);
    }

    /// <summary>
    /// True to include each column (by header) in the visible set. The default set is
    /// ignored for locked columns, which are always visible.
    /// Null falls back to the historical rule (hidden = HiddenByDefault contains the header).
    /// </summary>
    internal Func<string, bool>? IsVisibleByDefault { get; set; }

    /// <summary>
    /// Header order (left to right) for <see cref="ResetToDefaults"/>. When set it replaces
    /// the order derived from the last LoadColumns call.
    /// </summary>
    internal IReadOnlyList<string>? DefaultOrder { get; set; }

    /// <summary>
    /// Linear search with ordinal string equality, returning -1 when absent, because IReadOnlyList
    /// has no IndexOf.
    /// </summary>
    private static int IndexIn(IReadOnlyList<string> list, string header)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] == header)
            {
                return i;
            }
        }
        return -1;
    }

    [RelayCommand]
    private void ResetToDefaults()
    {
        for (var i = 0; i < Columns.Count; i++)
        {
            EditableColumnConfig col = Columns[i];
            col.IsVisible = col.IsLocked || (IsVisibleByDefault?.Invoke(col.Header) ?? !HiddenByDefault.Contains(col.Header));
            // A header missing from the default order keeps its current position i. That value may
            // tie with another column's default index, and the stable OrderBy below then keeps
            // their current relative order.
            int defaultIndex = DefaultOrder is { } order ? IndexIn(order, col.Header) : _defaultOrder.IndexOf(col.Header);
            col.DisplayIndex = defaultIndex >= 0 ? defaultIndex : i;
            col.Width = 0;
        }

        List<EditableColumnConfig> sorted = Columns.OrderBy(c => c.DisplayIndex).ToList();
        // ObservableCollection cannot sort in place, so it is cleared and refilled in sorted
        // order.
        Columns.Clear();
        foreach (EditableColumnConfig col in sorted)
        {
            Columns.Add(col);
        }

        if (Columns.Count > 0)
        {
            SelectedColumn = Columns[0];
        }
    }

    /// <summary>
    /// Set by the host; while null, Apply and Cancel do nothing.
    /// </summary>
    public Action<TableOptionsDialogViewModel>? OnApply { get; set; }
    public Action? OnCancel { get; set; }
}
