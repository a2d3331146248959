using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace RalvoVo.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// One row of the shortcut list: the action text on the left and its key in a small badge on the right.
        /// </summary>
        private static Control BuildShortcutRow()
        {
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Height = 30
            };
            // Brushes are bound to the resource observable instead of being set once, so they
            // follow theme changes after the row is built.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderSubtle"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Child = grid;

            var description = new TextBlock { FontSize = 13 };
            // Action and Keys are resolved against the DataContext the row inherits from its
            // list item. The row creates no data of its own.
            description.Bind(TextBlock.TextProperty, new Binding("Action"));
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondary"));
            grid.Children.Add(description);

            var keyBadge = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Padding = new Thickness(7, 1, 7, 1)
            };
            // Column 1 is the Auto column on the right.
            Grid.SetColumn(keyBadge, 1);
            keyBadge.Bind(Border.BackgroundProperty, keyBadge.GetResourceObservable("SurfaceRaised"));
            keyBadge.Bind(Border.BorderBrushProperty, keyBadge.GetResourceObservable("BorderStrong"));
            grid.Children.Add(keyBadge);

            var key = new TextBlock { FontSize = 12 };
            key.Bind(TextBlock.TextProperty, new Binding("Keys"));
            key.Bind(TextBlock.ForegroundProperty, key.GetResourceObservable("TextPrimary"));
            keyBadge.Child = key;

            return row;
        }
    }
}
