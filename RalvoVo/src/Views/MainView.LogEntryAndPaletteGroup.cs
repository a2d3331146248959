/*
 * Builds, in code rather than XAML, the controls for two item templates: a log entry shown as one
 * horizontal row of time, level tag and message, and a palette group shown as a header above a
 * list of rows. All text comes from bindings on the item's DataContext, and the theme colours come
 * from resource lookups. The constructor loads the XAML before calling InitializeShell.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using OBVERA.Core.Utils;
using RalvoVo.ViewModels.Common;

namespace RalvoVo.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        // Called after InitializeComponent, so the XAML-defined content already exists when
        // InitializeShell runs.
        InitializeShell();
    }

    private static Control BuildLogEntryTemplate()
    {
        var border = new Border
        {
            Padding = new Thickness(8, 3, 8, 3),
            BorderThickness = new Thickness(0, 0, 0, 0.5)
        };
        // GetResourceObservable re-resolves the brush when the resource changes, so the divider
        // follows theme switches instead of keeping the first value.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderSubtle"));

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        border.Child = row;

        var time = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas,Courier New,monospace"),
            MinWidth = 56
        };
        // The HH:mm:ss format shows a 24-hour time, e.g. 14:05:09. MinWidth keeps the columns
        // aligned across rows.
        time.Bind(TextBlock.TextProperty, new Binding("Timestamp") { StringFormat = "{0:HH:mm:ss}" });
        time.Bind(TextBlock.ForegroundProperty, time.GetResourceObservable("TextMuted"));
        row.Children.Add(time);

        var level = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas,Courier New,monospace"),
            MinWidth = 36
        };
        level.Bind(TextBlock.TextProperty, new Binding("LevelTag"));
        // Colour is bound per entry through LevelColor, unlike the fixed theme brushes used for
        // the other columns.
        level.Bind(TextBlock.ForegroundProperty, new Binding("LevelColor"));
        row.Children.Add(level);

        var message = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextSecondary"));
        row.Children.Add(message);

        return border;
    }

    private static Control BuildPaletteGroupTemplate()
    {
        var panel = new StackPanel();

        var header = new TextBlock
        {
            Margin = new Thickness(10, 10, 0, 4)
        };
        header.Classes.Add("navlabel");
        header.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(header);

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PaletteRow>((_, _) => BuildPaletteRow())
        };
        // Title and Rows are both read from the group item that is the template's DataContext.
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        panel.Children.Add(rows);

        return panel;
    }
}
