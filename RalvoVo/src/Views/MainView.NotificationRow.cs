/*
 * Builds, in code rather than markup, the control tree for one notification row: an icon badge, a
 * body with title, time, message, error, progress and action buttons, and a trailing column with
 * an unread dot and a close button. Every binding without a source resolves against the row's
 * DataContext, so the tree shows whatever notification item is assigned to it. Theme brushes come
 * from resource observables, so they update when those resources change. The Open button differs:
 * its command comes from the enclosing MainView's DataContext, and the row item itself is its
 * parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RalvoVo.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Holds no state; the only member is the factory.
    /// </summary>
    private static class NotificationRowTemplate
    {
        /// <summary>
        /// Each call creates a new, independent tree, so every row gets its own controls and
        /// bindings; the caller must give it a DataContext, directly or by inheritance.
        /// </summary>
        public static Control Build()
        {
            var row = new Border
            {
                Padding = new Thickness(12, 9, 10, 9),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            row.Classes.Add("notifRow");
            row.Bind(Visual.OpacityProperty, new Binding("Opacity"));
            // A resource observable rather than a one-time lookup, so the brush follows later
            // changes to the BorderSubtle resource.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderSubtle"));

            // The icon and trailing columns size to their content and the body takes all remaining
            // width.
            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Child = layout;

            // Icon badge
            var iconBadge = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(14),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(iconBadge, 0);
            iconBadge.Bind(Border.BackgroundProperty, iconBadge.GetResourceObservable("SurfaceRaised"));
            var icon = new PathIcon { Width = 14, Height = 14 };
            // Both the icon's geometry and its brush come from the item, so each notification can
            // show its own icon and colour.
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            icon.Bind(PathIcon.ForegroundProperty, new Binding("IconBrush"));
            iconBadge.Child = icon;
            layout.Children.Add(iconBadge);

            // Body
            var body = new StackPanel { Margin = new Thickness(10, 0, 6, 0), Spacing = 2 };
            Grid.SetColumn(body, 1);
            layout.Children.Add(body);

            // The title takes the star column and wraps, while the time keeps its natural width at
            // the right.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            body.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.Classes.Add("notifTitle");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
            header.Children.Add(title);

            var time = new TextBlock { FontSize = 10.5, Margin = new Thickness(8, 1, 0, 0) };
            Grid.SetColumn(time, 1);
            time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            // When HasTime is false, the time takes no layout space, so the title can use the
            // whole header width.
            time.Bind(Visual.IsVisibleProperty, new Binding("HasTime"));
            time.Bind(TextBlock.ForegroundProperty, time.GetResourceObservable("TextMuted"));
            header.Children.Add(time);

            // Wrapping is capped at three lines; longer text is cut with an ellipsis at the end of
            // the third line.
            var message = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            message.Bind(TextBlock.TextProperty, new Binding("Message"));
            message.Bind(Visual.IsVisibleProperty, new Binding("HasMessage"));
            message.Bind(TextBlock.ForegroundProperty, message.GetResourceObservable("TextSecondary"));
            body.Children.Add(message);

            var error = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF87171))
            };
            error.Bind(TextBlock.TextProperty, new Binding("ErrorText"));
            error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            body.Children.Add(error);

            // The range is 0 to 100, so Progress is read as a percentage: 45 fills about half the
            // bar, while a fraction such as 0.45 shows almost nothing.
            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 4,
                MinHeight = 4,
                Margin = new Thickness(0, 4, 0, 0)
            };
            progress.Bind(Visual.IsVisibleProperty, new Binding("IsProgressVisible"));
            progress.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
            body.Children.Add(progress);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // HasActions hides the whole button strip, and each button also has its own visibility
            // flag inside it.
            actions.Bind(Visual.IsVisibleProperty, new Binding("HasActions"));
            body.Children.Add(actions);

            var actionButton = new Button();
            actionButton.Classes.Add("notifAction");
            actionButton.Bind(Visual.IsVisibleProperty, new Binding("HasAction"));
            actionButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            actionButton.Bind(Button.CommandProperty, new Binding("ActionCommand"));
            actionButton.Bind(Button.CommandParameterProperty, new Binding("ActionParameter"));
            actions.Children.Add(actionButton);

            var openButton = new Button { Content = "Open" };
            openButton.Classes.Add("notifAction");
            openButton.Bind(Visual.IsVisibleProperty, new Binding("HasOpenTarget"));
            // The command lives on MainView's DataContext, not on the item, so the binding walks
            // up the logical tree to the MainView; if that cannot be resolved, the null fallback
            // leaves the button without a command.
            openButton.Bind(Button.CommandProperty, new Binding("DataContext.Notifications.OpenRowCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(MainView), Tree = TreeType.Logical },
                FallbackValue = null
            });
            // A path-less binding gives the DataContext itself, so the shared command receives the
            // row's item.
            openButton.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(openButton);

            // Trailing column
            var trailing = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(trailing, 2);
            layout.Children.Add(trailing);

            // A corner radius of 4 on a 7 by 7 square rounds it into a dot.
            var unreadDot = new Border
            {
                Width = 7,
                Height = 7,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 4, 2, 0),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            unreadDot.Classes.Add("notifUnread");
            unreadDot.Bind(Border.BackgroundProperty, unreadDot.GetResourceObservable("Accent"));
            unreadDot.Bind(Visual.IsVisibleProperty, new Binding("IsUnread"));
            trailing.Children.Add(unreadDot);

            var closeButton = new Button();
            closeButton.Classes.Add("notifClose");
            closeButton.Bind(Visual.IsVisibleProperty, new Binding("CanDismiss"));
            closeButton.Bind(Button.CommandProperty, new Binding("DismissCommand"));
            closeButton.Bind(Button.CommandParameterProperty, new Binding("DismissParameter"));
            // The button's content is only an icon, so the name and tooltip supply the text for
            // assistive tools and hover.
            AutomationProperties.SetName(closeButton, "Close");
            ToolTip.SetTip(closeButton, "Close");
            var closeIcon = new PathIcon
            {
                Width = 9,
                Height = 9,
                Data = Geometry.Parse("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z")
            };
            closeIcon.Bind(PathIcon.ForegroundProperty, closeIcon.GetResourceObservable("TextMuted"));
            closeButton.Content = closeIcon;
            trailing.Children.Add(closeButton);

            // The outer Border is the root that callers place in the list.
            return row;
        }
    }
}
