using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.DataGrid;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Modals;
using OBVERA.LocalTools;
using OBVERA.Plugins.SongManager.Services;
using OBVERA.Core.Models;
using OBVERA.UserInterface.Modals;
using OBVERA.UserInterface.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// Song Manager view. Built around a DataGrid with a filtered/sorted view
/// and persistence of the column layout to settings.
/// </summary>
public partial class SongManagerView : UserControl, IClosableView
{
    public static FuncDataTemplate<TagFilterOption> TagFilterTemplate { get; } = new((_, _) =>
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        var countText = new TextBlock();
        countText.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = "{0:N0}" });
        countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("TextDim"));
        checkBox.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { nameText, countText }
        };
        return checkBox;
    });

    public static FuncDataTemplate<FolderFilterOption> FolderFilterTemplate { get; } = new((_, _) =>
    {
        // A shared group name makes the folder options mutually exclusive.
        var radioButton = new RadioButton { GroupName = "FolderFilter" };
        radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        var countText = new TextBlock();
        countText.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = "{0:N0}" });
        countText.Bind(IsVisibleProperty, new Binding("ShowCount"));
        countText.Bind(TextBlock.ForegroundProperty, countText.GetResourceObservable("TextDim"));
        radioButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { nameText, countText }
        };
        return radioButton;
    });

    public static readonly IBrush PaleSteelBrush = new SolidColorBrush(Color.FromUInt32(0xFFC3D2DE));
    public static readonly IBrush SlateBrush = new SolidColorBrush(Color.FromUInt32(0xFF1F2D3A));
    public static readonly IBrush DeepSlateBrush = new SolidColorBrush(Color.FromUInt32(0xFF22313F));

    public SongManagerView()
    {
        this.InitializeComponent(loadXaml: true);
        var stateRestored = false;
        Loaded += (_, _) =>
        {
            // Loaded can fire again when the view is re-attached; the flag limits restoring the
            // grid state to the first load.
            if (!stateRestored)
            {
                stateRestored = true;
                // Background priority defers the restore until layout and the initial bindings
                // have run, so restored widths and sort apply to a populated grid.
                Dispatcher.UIThread.Post(RestoreGridState, DispatcherPriority.Background);
            }
        };
        var gridMenu = new MenuFlyout();
        // Menus are rebuilt on every opening, so they reflect the current tags, views and presets
        // rather than a snapshot from construction.
        gridMenu.Opening += (_, _) => RebuildTagsMenu(gridMenu);
        SongListMaster.ContextFlyout = gridMenu;
        var viewsMenu = new MenuFlyout();
        viewsMenu.Opening += (_, _) => RebuildViewsMenu(viewsMenu);
        ViewsButton.Flyout = viewsMenu;
        var repairsMenu = new MenuFlyout();
        repairsMenu.Opening += (_, _) => RebuildRepairPresetsMenu(repairsMenu);
        RepairsButton.Flyout = repairsMenu;
        // The column layout is saved whenever the view leaves the visual tree.
        Unloaded += (_, _) => SaveColumnLayout();
        SongGridHost.ColumnDefinitions[2].MinWidth = 200;
        SongGridHost.ColumnDefinitions[2].Width = _detailPanelWidth;
        PropertyChanged += (_, pe) =>
        {
            if (pe.Property == IsVisibleProperty)
                UpdateDetailPanelColumn(pe.GetNewValue<bool>());
        };
        SongListMaster.Sorting += (s, e) =>
        {
            // Posted so the handler reads the view's sort descriptions after the grid has applied
            // the new sort, not the state from before the click.
            Dispatcher.UIThread.Post(() =>
            {
                var vm = DataContext as SongManagerViewModel;
                // When the view model or its collection view is unavailable, the clicked column's
                // header is saved as the sort column without updating the direction.
                if (vm?.SongCollectionView is not { } view) { _appSettings.SortColumn = (e.Column.Header?.ToString() ?? ""); return; }
                // No sort descriptions means the sort was cleared, so an empty column name is
                // stored.
                if (view.SortDescriptions.Count == 0) { _appSettings.SortColumn = ""; return; }
                var primary = view.SortDescriptions[0];
                // With several sort descriptions, the saved column is the one matching the primary
                // sort path, which may differ from the clicked column; the clicked column is the
                // fallback when no column matches.
                var col = view.SortDescriptions.Count == 1
                    ? e.Column
                    : SongListMaster.Columns.FirstOrDefault(c => c.SortMemberPath == primary.PropertyPath) ?? e.Column;
                _appSettings.SortColumn = (col.Header?.ToString() ?? "");
                _appSettings.SortAscending = primary.Direction == System.ComponentModel.ListSortDirection.Ascending;
            });
        };
        // Headers are taken from the grid's columns once the panel is loaded, when the DataContext
        // should be set; a missing view model skips this silently.
        DetailPanelBorder.Loaded += (_, _) =>
        {
            var vm = DataContext as SongManagerViewModel;
            if (vm == null) return;
            vm.InitializeHeaders(SongListMaster.Columns.Select(col => col.Header?.ToString() ?? "").ToList());
            var col2 = SongGridHost.ColumnDefinitions[2];
            if (vm.IsDetailPanelVisible)
            {
                col2.MinWidth = 200;
                col2.Width = _detailPanelWidth;
            }
            else
            {
                col2.MinWidth = 0;
                col2.Width = new GridLength(0);
            }
        };
    }

    private void UpdateDetailPanelColumn(bool panelVisible)
    {
        var col2 = SongGridHost.ColumnDefinitions[2];
        if (panelVisible)
        {
            col2.MinWidth = 200;
            col2.Width = _detailPanelWidth;
            return;
        }
        // Only an absolute width is kept for restoring, so a star or auto width never overwrites
        // the remembered pixel width. Without this, the collapse to zero below would leave nothing
        // to restore when the panel reopens.
        if (col2.Width.IsAbsolute)
            _detailPanelWidth = col2.Width;
        // MinWidth must drop to 0 before the width does, otherwise the 200 minimum would keep the
        // hidden column visible.
        col2.MinWidth = 0;
        col2.Width = new GridLength(0);
    }

    private string GetDlcFolder() => _appSettings.Rs2DlcFolder;

    private void RestoreGridState() => SongGridState.Restore(SongListMaster, GridStatePath);
}
