/*
 * Builds in code the visual for each announcement banner: a padded Border around a four-column
 * grid holding an icon, the wrapped title and body text, an optional link button and a close
 * button. Colors, icon, text and link state come from bindings on each AnnouncementItem. Both
 * buttons get their commands through ShellAnnouncementCommand, which looks them up on the shell's
 * Announcements view model, and each passes its own item as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using RalvoVo.ViewModels.Common;

namespace RalvoVo.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// The returned template ignores both factory arguments and builds a new control tree on every
    /// call; each binding without a Source resolves against that banner's DataContext, which is the
    /// AnnouncementItem.
    /// </summary>
    private FuncDataTemplate<AnnouncementItem> CreateAnnouncementTemplate()
    {
        return new FuncDataTemplate<AnnouncementItem>((_, _) =>
        {
            var border = new Border
            {
                Padding = new Thickness(16, 7, 16, 7)
            };
            // Background here, like Foreground below, is taken from the item, so each announcement
            // sets its own colors.
            border.Bind(Border.BackgroundProperty, new Binding("Background"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
            };
            border.Child = grid;

            var icon = new PathIcon
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 1, 10, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(icon, 0);
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            icon.Bind(PathIcon.ForegroundProperty, new Binding("Foreground"));
            grid.Children.Add(icon);

            var text = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(text, 1);
            text.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));

            // Title and body are runs in the same TextBlock, so they wrap together as one
            // paragraph while only the title is semibold.
            var title = new Run { FontWeight = FontWeight.SemiBold };
            title.Bind(Run.TextProperty, new Binding("Title"));
            text.Inlines!.Add(title);
            text.Inlines.Add(" ");
            text.Inlines.Add(new Run { Text = "  " });
            text.Inlines.Add(" ");
            var message = new Run();
            message.Bind(Run.TextProperty, new Binding("Body"));
            text.Inlines.Add(message);
            grid.Children.Add(text);

            var actionButton = new Button
            {
                Margin = new Thickness(12, 0, 0, 0),
                Padding = new Thickness(10, 2, 10, 2),
                MinHeight = 0,
                CornerRadius = new CornerRadius(6),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(1)
            };
            Grid.SetColumn(actionButton, 2);
            // When HasLink is false the button is hidden and its Auto column takes no width.
            actionButton.Bind(Visual.IsVisibleProperty, new Binding("HasLink"));
            actionButton.Bind(ContentControl.ContentProperty, new Binding("LinkLabel"));
            actionButton.Bind(Button.CommandProperty, ShellAnnouncementCommand("OpenLinkCommand"));
            // A Binding with no path yields the DataContext itself, so the command receives the
            // AnnouncementItem whose button was clicked.
            actionButton.Bind(Button.CommandParameterProperty, new Binding());
            actionButton.Bind(Button.BorderBrushProperty, new Binding("Foreground"));
            actionButton.Bind(Button.ForegroundProperty, new Binding("Foreground"));
            grid.Children.Add(actionButton);

            var closeButton = new Button
            {
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(4),
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            Grid.SetColumn(closeButton, 3);
            closeButton.Classes.Add("announcementClose");
            closeButton.Bind(Button.CommandProperty, ShellAnnouncementCommand("DismissCommand"));
            // As with the link button, the parameter is the banner's own AnnouncementItem, which
            // lets one shared command know which item to dismiss.
            closeButton.Bind(Button.CommandParameterProperty, new Binding());
            // The button holds only an icon, so this name gives assistive tools a text label for
            // it.
            AutomationProperties.SetName(closeButton, "Close announcement");
            ToolTip.SetTip(closeButton, "Close");

            var closeIcon = new PathIcon
            {
                Width = 11,
                Height = 11
            };
            closeIcon.Bind(PathIcon.ForegroundProperty, new Binding("Foreground"));
            // Unlike the banner icon, the close glyph is fixed geometry and is not bound to the
            // item.
            closeIcon.Data = Geometry.Parse("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z");
            closeButton.Content = closeIcon;
            grid.Children.Add(closeButton);

            return border;
        });
    }

    /// <summary>
    /// For example, "DismissCommand" yields the path "DataContext.Announcements.DismissCommand",
    /// read from ShellRoot.
    /// </summary>
    private Binding ShellAnnouncementCommand(string commandName)
    {
        // Template controls are not in this view's name scope, so ShellRoot is given as the
        // source. The path starts at ShellRoot's DataContext because each banner's own
        // DataContext is the AnnouncementItem.
        return new Binding("DataContext.Announcements." + commandName)
        {
            Source = ShellRoot
        };
    }
}
