/*
 * Builds one sidebar navigation button in code. Its bindings resolve against the item set as its
 * data context (IsActive, Plugin.Label, Icon, HasBadge, BadgeCount), and against the shell root
 * for the navigate command and the expanded state. Inside, a two-column grid holds an icon in a
 * fixed 39-wide column, a title in the remaining space, and a count badge overlaid on the icon
 * column.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using RalvoVo.Services;
using RalvoVo.ViewModels.Common;
using Avalonia.Styling;
using DataGridSelectionChangedEventArgs = Avalonia.Controls.SelectionChangedEventArgs;

namespace RalvoVo.Views;

public partial class MainView : UserControl
{
    private Button CreateSidebarItemButton()
    {
        // The button is built in code, so it is not in the view's name scope. The "ShellRoot"
        // bindings below take that element as their source.
        var button = new Button();
        button.Classes.Add("navitem");
        // The "active" style class follows the item's IsActive value, so styles can highlight the
        // current entry.
        button.BindClass("active", new Binding("IsActive"), null!);
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateCommand")
        {
            Source = ShellRoot
        });
        // A path-less binding passes the data context itself, so NavigateCommand receives the
        // whole sidebar item as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(AutomationProperties.NameProperty, new Binding("Plugin.Label"));
        button.Bind(ToolTip.TipProperty, new Binding("Plugin.Label"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("39,*"),
            Height = 34
        };
        button.Content = grid;

        var icon = new PathIcon
        {
            Width = 17,
            Height = 17,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        grid.Children.Add(icon);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Plugin.Label"));
        // When the sidebar is collapsed the title is hidden, leaving only the icon column and its
        // badge.
        title.Bind(IsVisibleProperty, new Binding("DataContext.IsSidebarExpanded")
        {
            Source = ShellRoot
        });
        grid.Children.Add(title);

        // MinWidth and Height of 15 with an 8 corner radius make the badge round for one digit and
        // widen it into a pill for longer counts.
        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 3, 0),
            MinWidth = 15,
            Height = 15,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4, 0, 4, 0)
        };
        // The badge shares column 0 with the icon. It is added after the icon and aligned
        // top-right, so it draws over the icon's corner.
        Grid.SetColumn(badge, 0);
        badge.Bind(IsVisibleProperty, new Binding("HasBadge"));
        // A resource observable rather than a one-time lookup keeps the background in step if the
        // "Accent" resource changes.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("Accent"));

        var badgeText = new TextBlock
        {
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeCount"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        return button;
    }
}
