/*
 * Builds, in code, the visual trees for MainView's command-palette rows and keyboard-shortcut
 * sections, and exposes them as static templates. Each template calls a builder that creates fresh
 * controls per item. Those controls take their values through bindings to the item's DataContext
 * rather than from the lambda's item argument. Colours come from theme resources, so the controls
 * follow resource changes. Palette rows forward clicks to ExecutePaletteRowCommand on the
 * enclosing MainView's DataContext, passing the row itself.
 */
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using RalvoVo.Services;
using RalvoVo.ViewModels.Common;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;

namespace RalvoVo.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Shared by all MainView instances; the row argument goes unused because the built controls
    /// bind to their DataContext, which the items host sets to the row.
    /// </summary>
    private static readonly IDataTemplate PaletteRowTemplate =
        new FuncDataTemplate<PaletteRow>((row, scope) => BuildPaletteRow());

    /// <summary>
    /// A UniformGrid with only Columns set adds rows as needed, so five items fill three rows of
    /// two equal-width cells.
    /// </summary>
    private static readonly ITemplate<Panel?> TwoColumnItemsPanel =
        new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

    private static readonly IDataTemplate ShortcutSectionTemplate =
        new FuncDataTemplate<ShortcutSection>((section, scope) => BuildShortcutSection());

    /// <summary>
    /// Binds to an observable of the resource lookup instead of reading it once, so the property
    /// updates when the resource under key changes, such as on a theme switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    private static Control BuildPaletteRow()
    {
        var button = new Button();
        button.Classes.Add("navitem");
        button.BindClass("active", new Binding("IsHighlighted"), null);
        // Inside a row the DataContext is the row, so the command is found by walking the logical
        // tree up to MainView and reading its DataContext; the empty binding below passes the row
        // itself as the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.ExecutePaletteRowCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainView), Tree = TreeType.Logical } });
        button.Bind(Button.CommandParameterProperty, new Binding());
        BindResource(button, TemplatedControl.ForegroundProperty, "TextPrimary");

        // The title takes the remaining width and trims with an ellipsis, while the hint and the
        // shortcut badge size to their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Height = 36,
            Margin = new Thickness(10, 0, 10, 0)
        };
        button.Content = grid;

        var title = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 0);
        title.Bind(TextBlock.TextProperty, new Binding("Command.Label"));
        grid.Children.Add(title);

        var detail = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Command.Hint"));
        BindResource(detail, TextBlock.ForegroundProperty, "TextDim");
        grid.Children.Add(detail);

        var badge = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 2);
        // The badge's visibility follows HasGesture rather than the text, so border and padding
        // vanish too when there is no shortcut.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasGesture"));
        BindResource(badge, Border.BackgroundProperty, "SurfaceRaised");
        BindResource(badge, Border.BorderBrushProperty, "BorderStrong");
        grid.Children.Add(badge);

        var shortcut = new TextBlock { FontSize = 11 };
        shortcut.Bind(TextBlock.TextProperty, new Binding("Command.Gesture"));
        BindResource(shortcut, TextBlock.ForegroundProperty, "TextSecondary");
        badge.Child = shortcut;

        return button;
    }

    private static Control BuildShortcutSection()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 24, 16) };

        var title = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
        title.Classes.Add("navlabel");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        // Each section nests its own ItemsControl, so the section's Entries render as rows built
        // by BuildShortcutRow.
        var entries = new ItemsControl { ItemTemplate = new FuncDataTemplate<ShortcutEntry>((_, _) => BuildShortcutRow()) };
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        panel.Children.Add(entries);

        return panel;
    }
}
