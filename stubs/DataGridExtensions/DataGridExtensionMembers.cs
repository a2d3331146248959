// Stand-in for the DataGrid extensions library: the members it adds to DataGrid and DataGridColumn
// (C# 14 extension properties over attached properties).
using System.Collections.ObjectModel;
using Avalonia.Controls.DataGridFiltering;
using Avalonia.Controls.Primitives;

namespace Avalonia.Controls;

public static class DataGridExtensionMembers
{
    extension(DataGrid grid)
    {
        /// <summary>The grid's column filters.</summary>
        public IFilteringModel? FilteringModel
        {
            get => grid.GetValue(DataGridColumnFilter.FilteringModelProperty);
            set => grid.SetValue(DataGridColumnFilter.FilteringModelProperty, value);
        }
    }

    extension(DataGridColumn column)
    {
        /// <summary>What the column header's filter button opens.</summary>
        public FlyoutBase? FilterFlyout
        {
            get => column.GetValue(DataGridColumnFilter.FilterFlyoutProperty);
            set => column.SetValue(DataGridColumnFilter.FilterFlyoutProperty, value);
        }

        /// <summary>Whether the column header shows a filter button.</summary>
        public bool ShowFilterButton
        {
            get => column.GetValue(DataGridColumnFilter.ShowFilterButtonProperty);
            set => column.SetValue(DataGridColumnFilter.ShowFilterButtonProperty, value);
        }

        /// <summary>The summaries shown under the column.</summary>
        public ObservableCollection<DataGridCustomSummaryDescription> Summaries => DataGridSummaries.Get(column);
    }
}
