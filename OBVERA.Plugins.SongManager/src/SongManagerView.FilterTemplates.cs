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
using OBVERA.LocalTools;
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
    public static IDataTemplate TagFilterTemplate { get; } = new FuncDataTemplate<TagFilterOption>((_, _) =>
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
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

    public static IDataTemplate FolderFilterTemplate { get; } = new FuncDataTemplate<FolderFilterOption>((_, _) =>
    {
        // A shared group name makes the folder options mutually exclusive.
        var radioButton = new RadioButton { GroupName = "FolderFilter" };
        radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Label"));
        var countText = new TextBlock();
        countText.Bind(TextBlock.TextProperty, new Binding("Count") { StringFormat = "{0:N0}" });
        countText.Bind(IsVisibleProperty, new Binding("HasCount"));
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

    private void UpdateDetailPanelColumn(bool panelVisible)
    {
        var detailPanelColumn = SongGridHost.ColumnDefinitions[2];
        if (panelVisible)
        {
            detailPanelColumn.MinWidth = 200;
            detailPanelColumn.Width = _detailPanelWidth;
            return;
        }
        // Only an absolute width is kept for restoring, so a star or auto width never overwrites
        // the remembered pixel width. Without this, the collapse to zero below would leave nothing
        // to restore when the panel reopens. The XAML's starting width of 0 is absolute too, so
        // only a width the panel could have had (200 or more, as the layout save keeps) is taken.
        if (detailPanelColumn.Width.IsAbsolute && detailPanelColumn.Width.Value >= 200)
            _detailPanelWidth = detailPanelColumn.Width;
        // MinWidth must drop to 0 before the width does, otherwise the 200 minimum would keep the
        // hidden column visible.
        detailPanelColumn.MinWidth = 0;
        detailPanelColumn.Width = new GridLength(0);
    }

    private string GetDlcFolder() => _appSettings.Rs2DlcFolder;

    private void RestoreGridState() => SongGridState.Restore(SongListMaster, GridStatePath);
}
