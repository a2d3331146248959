/*
 * Builds the cell controls for the remote and matched row lists in code rather than markup. Each
 * static template wraps one builder method, and each builder returns a new control tree with
 * bindings that resolve against the row placed in the cell's DataContext. The Open button reaches
 * outside its row to a command on the enclosing control's data context, passing the row as the
 * command parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;

namespace OBVERA.Plugins.Ignition;

public partial class IgnitionView : UserControl
{
    /// <summary>
    /// The templates are shared statically, but each invocation creates fresh controls, so no
    /// control instance is shared between cells. The lambdas ignore both the item and the name
    /// scope, and the bindings pick up the row later through the DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<RemoteRow> RemoteIdentityTemplate = new((_, _) => BuildRemoteIdentityCell());
    private static readonly FuncDataTemplate<RemoteRow> RemoteActionsTemplate = new((_, _) => BuildRemoteActionsCell());
    private static readonly FuncDataTemplate<MatchedRow> MatchedTemplate = new((_, _) => BuildMatchedCell());

    /// <summary>
    /// Remote row identity cell: a coloured tile with a short label, followed by
    /// the row's title and subtitle.
    /// </summary>
    private static Control BuildRemoteIdentityCell()
    {
        var tileText = new TextBlock();
        tileText.Classes.Add("tile");
        // nameof keeps these paths in step with property renames at compile time. The binding
        // itself still resolves at runtime against whatever object is in the DataContext.
        tileText.Bind(TextBlock.TextProperty, new Binding(nameof(RemoteRow.Initials)));

        var tile = new Border
        {
            Width        = 30,
            Height       = 30,
            CornerRadius = new CornerRadius(6),
            Child        = tileText
        };
        tile.Bind(Border.BackgroundProperty, new Binding(nameof(RemoteRow.TileBrush)));

        var title = new TextBlock();
        title.Classes.Add("title");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(RemoteRow.Title)));

        var sub = new TextBlock();
        sub.Classes.Add("sub");
        sub.Bind(TextBlock.TextProperty, new Binding(nameof(RemoteRow.Artist)));

        var details = new StackPanel
        {
            Margin            = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Column 1 is the "*" column, so the text stack takes the remaining width. The tile stays
        // in the default column 0, which is Auto and sized by its fixed 30-pixel width.
        Grid.SetColumn(details, 1);
        details.Children.Add(title);
        details.Children.Add(sub);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin            = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(tile);
        grid.Children.Add(details);

        return grid;
    }

    /// <summary>
    /// Remote row actions cell: an "In library" badge and a button that asks the
    /// view model to open the row.
    /// </summary>
    private static Control BuildRemoteActionsCell()
    {
        var badge = new Border
        {
            Child = new TextBlock { Text = "In library" }
        };
        badge.Classes.Add("inlib");
        // The badge occupies no space unless InLibrary is true, so the button sits flush right for
        // rows not in the library.
        badge.Bind(Visual.IsVisibleProperty, new Binding(nameof(RemoteRow.InLibrary)));

        var open = new Button
        {
            Content = "Open ↗"
        };
        open.Classes.Add("ghost");
        open.Classes.Add("small");
        // Inside the cell the DataContext is the row, so the command is looked up on the
        // DataContext of the nearest UserControl ancestor instead.
        open.Bind(Button.CommandProperty, new Binding("DataContext.OpenRemoteCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A path-less Binding yields the DataContext itself, so the whole row object becomes the
        // command parameter.
        open.Bind(Button.CommandParameterProperty, new Binding());

        var panel = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            Spacing             = 8,
            Margin              = new Thickness(0, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Center
        };
        panel.Children.Add(badge);
        panel.Children.Add(open);

        return panel;
    }

    /// <summary>
    /// Matched row cell: the source name with the matched remote beneath it.
    /// </summary>
    private static Control BuildMatchedCell()
    {
        var title = new TextBlock();
        title.Classes.Add("title");
        title.Bind(TextBlock.TextProperty, new Binding(nameof(MatchedRow.Title)));

        var sub = new TextBlock();
        sub.Classes.Add("sub");
        // The second line shows the matched remote's title beneath the row's own title.
        sub.Bind(TextBlock.TextProperty, new Binding(nameof(MatchedRow.IgnitionTitle)));

        var panel = new StackPanel
        {
            Margin            = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(title);
        panel.Children.Add(sub);

        return panel;
    }
}
