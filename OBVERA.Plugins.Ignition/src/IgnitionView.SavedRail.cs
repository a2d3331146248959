/*
 * Builds in code the visual template for each remote entry row: a three-column grid with an
 * initials tile, a stacked title and artist line, and an Open button. Text and tile colour bind to
 * the row item, while the button's command is taken from the enclosing UserControl's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace OBVERA.Plugins.Ignition;

public partial class IgnitionView : Avalonia.Controls.UserControl
{
    /// <summary>Row layout for a remote entry: an accent tile, a title with a subtitle, and an Open link.</summary>
    private static readonly FuncDataTemplate<RemoteRow> RemoteRowTemplate = new((_, _) =>
    {
        // Auto columns size the tile and button to their content, and the star column gives the
        // text all remaining width.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Height = 36,
            Margin = new Thickness(0, 0, 0, 4)
        };

        var tileText = new TextBlock { FontSize = 12 };
        tileText.Classes.Add("tile");
        tileText.Bind(TextBlock.TextProperty, new Binding("Initials"));

        var tile = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(5),
            Child = tileText
        };
        // The background binds to TileBrush, so each item supplies its own accent colour.
        tile.Bind(Border.BackgroundProperty, new Binding("TileBrush"));
        row.Children.Add(tile);

        var text = new StackPanel
        {
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The tile sets no column, so it stays in column 0.
        Grid.SetColumn(text, 1);

        var title = new TextBlock { FontSize = 12 };
        title.Classes.Add("title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var sub = new TextBlock { FontSize = 11 };
        sub.Classes.Add("sub");
        sub.Bind(TextBlock.TextProperty, new Binding("Artist"));
        text.Children.Add(sub);

        row.Children.Add(text);

        var open = new Button
        {
            Content = "Open",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(open, 2);
        open.Classes.Add("link");
        // Inside the template the DataContext is the RemoteRow, so the command is found on the
        // nearest UserControl ancestor's DataContext instead.
        open.Bind(Button.CommandProperty, new Binding("DataContext.OpenRemoteCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        // A path-less binding passes the whole RemoteRow as the command parameter.
        open.Bind(Button.CommandParameterProperty, new Binding());
        row.Children.Add(open);

        return row;
    });
}
