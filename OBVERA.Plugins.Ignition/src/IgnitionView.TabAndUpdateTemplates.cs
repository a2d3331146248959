/*
 * Builds, in code, the controls for the view's tab strip and for the title and version cells of
 * its update rows. The templates are static and shared, but each call creates new controls whose
 * values come from bindings to the item's properties. A tab button highlights itself through a
 * "selected" class bound to IsSelected. Clicking it runs a command taken from the hosting view's
 * DataContext, with the tab passed as the parameter. Update cells show a tile, title and artist,
 * and a version with an age note.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using OBVERA.Core;

namespace OBVERA.Plugins.Ignition;

public partial class IgnitionView : UserControl
{
    /// <summary>
    /// Lays the tab buttons out in one row with 4 px between them.
    /// </summary>
    private static readonly FuncTemplate<Panel?> TabsPanelTemplate = new FuncTemplate<Panel?>(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4
    });

    private static readonly FuncDataTemplate<IgnitionTab> TabTemplate = new FuncDataTemplate<IgnitionTab>((tab, _) =>
    {
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(IgnitionTab.Label)));

        var countText = new TextBlock();
        countText.Bind(TextBlock.TextProperty, new Binding(nameof(IgnitionTab.CountText)));

        var count = new Border { Child = countText };
        count.Classes.Add("tabcount");
        // The badge gets the same "selected" class as the button, so styles can change both when
        // IsSelected flips.
        count.BindClass("selected", new Binding(nameof(IgnitionTab.IsSelected)), null);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        content.Children.Add(title);
        content.Children.Add(count);

        var button = new Button { Content = content };
        button.Classes.Add("tab");
        button.BindClass("selected", new Binding(nameof(IgnitionTab.IsSelected)), null);
        // Inside the template the DataContext is the IgnitionTab, so the command is read from the
        // DataContext of the nearest UserControl ancestor; a plain path here would look for
        // SelectTabCommand on the tab.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(IgnitionViewModel.SelectTabCommand))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A binding with no path yields the data item itself, so the command receives the clicked
        // IgnitionTab.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    });

    private static readonly FuncDataTemplate<UpdateRow> UpdateTitleTemplate = new FuncDataTemplate<UpdateRow>((row, _) =>
    {
        var tileText = new TextBlock();
        tileText.Classes.Add("tile");
        tileText.Bind(TextBlock.TextProperty, new Binding(nameof(UpdateRow.Initials)));

        var tile = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(6),
            Child = tileText
        };
        tile.Bind(Border.BackgroundProperty, new Binding(nameof(UpdateRow.TileBrush)));

        var title = new TextBlock();
        title.Classes.Add("title");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(UpdateRow.Title)));

        var subtitle = new TextBlock();
        subtitle.Classes.Add("sub");
        subtitle.Bind(TextBlock.TextProperty, new Binding(nameof(UpdateRow.Artist)));

        var texts = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 1 is the star column, so the text takes the remaining width while the tile sits
        // in the Auto column 0.
        Grid.SetColumn(texts, 1);
        texts.Children.Add(title);
        texts.Children.Add(subtitle);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(tile);
        grid.Children.Add(texts);
        return grid;
    });

    private static readonly FuncDataTemplate<UpdateRow> UpdateVersionTemplate = new FuncDataTemplate<UpdateRow>((row, _) =>
    {
        var version = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        version.Bind(TextBlock.TextProperty, new Binding(nameof(UpdateRow.OnIgnition)));
        // The brush comes from the "AccentText" resource as resolved from where this TextBlock
        // sits in the tree, and it updates if that resource changes.
        version.Bind(TextBlock.ForegroundProperty, version.GetResourceObservable("AccentText"));

        var note = new TextBlock { FontSize = 11 };
        note.Bind(TextBlock.TextProperty, new Binding(nameof(UpdateRow.UpdatedAgo)));
        note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("TextDim"));

        var panel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        panel.Children.Add(version);
        panel.Children.Add(note);
        return panel;
    });
}
