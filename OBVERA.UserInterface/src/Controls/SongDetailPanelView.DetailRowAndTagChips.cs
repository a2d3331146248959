/*
 * Builds three Avalonia templates in code: a label/value detail row, a horizontal wrap panel that
 * holds tags, and a tag chip with a remove button. Each builder returns a new control tree and
 * reads its data through bindings. The row expects Label and Value on its data context, while the
 * chip binds to its item directly. Colours come from named resources, and only the chip uses the
 * service provider, to resolve its command binding.
 */
#pragma warning disable

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.UserInterface.Controls
{
    public partial class SongDetailPanelView : UserControl
    {
        private partial class TagOptionViewBuilder
        {
            public static object BuildDetailRow(IServiceProvider serviceProvider)
            {
                // The label column is fixed at 100 pixels and the value takes the rest of the
                // width, so long values wrap instead of pushing the label aside.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("100,*"),
                    Margin = new Thickness(0, 2, 0, 2)
                };

                var labelText = new TextBlock { FontSize = 12 };
                labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
                // GetResourceObservable follows the resource key, so the brush updates if the
                // resource changes, for example on a theme switch.
                labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("TextMuted"));
                grid.Children.Add(labelText);

                // SelectableTextBlock lets the user select and copy the value.
                var valueText = new SelectableTextBlock
                {
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(valueText, 1);
                valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
                valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("TextPrimary"));
                grid.Children.Add(valueText);

                return grid;
            }

            public static object BuildTagWrapPanel(IServiceProvider serviceProvider)
            {
                var panel = new WrapPanel();
                // Template priority outranks style setters, but a local value set on the panel
                // still overrides it.
                panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildTagChip(IServiceProvider serviceProvider)
            {
                var chip = new Border
                {
                    Height = 24,
                    Padding = new Thickness(8, 0, 6, 0),
                    Margin = new Thickness(0, 0, 6, 6),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1)
                };
                chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("SurfaceRaised"));
                chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable("BorderStrong"));

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                chip.Child = content;

                var tagText = new TextBlock
                {
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // An empty Binding binds to the DataContext itself, so the chip's item, the tag,
                // is shown as its text.
                tagText.Bind(TextBlock.TextProperty, new Binding());
                tagText.Bind(TextBlock.ForegroundProperty, tagText.GetResourceObservable("TextSecondary"));
                content.Children.Add(tagText);

                var removeButton = new Button
                {
                    Width = 14,
                    Height = 14,
                    VerticalAlignment = VerticalAlignment.Center
                };
                removeButton.Classes.Add("bare");
                content.Children.Add(removeButton);

                // The chip's DataContext is the tag, so the command is read from the DataContext
                // of the element named TagChips, found by name at runtime.
                var commandBinding = new ReflectionBindingExtension("DataContext.RemoveTagCommand") { ElementName = "TagChips" }
                    .ProvideValue(serviceProvider);
                removeButton.Bind(Button.CommandProperty, commandBinding);
                // The tag itself is the command parameter, which tells the command which tag to
                // remove.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                ToolTip.SetTip(removeButton, "Remove tag");

                var viewbox = new Viewbox
                {
                    Width = 10,
                    Height = 10
                };
                removeButton.Content = viewbox;

                // The path is drawn in a 24-by-24 space that the Viewbox scales down to 10 by 10.
                // The stroke scales with it, so thickness 3 renders at about 1.25 pixels (3 × 10 /
                // 24).
                var canvas = new Canvas
                {
                    Width = 24,
                    Height = 24
                };
                viewbox.Child = canvas;

                var crossPath = new Avalonia.Controls.Shapes.Path();
                canvas.Children.Add(crossPath);
                crossPath.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, crossPath.GetResourceObservable("TextMuted"));
                crossPath.StrokeThickness = 3;
                crossPath.StrokeLineCap = PenLineCap.Round;
                // Two strokes, (6,6) to (18,18) and (18,6) to (6,18), form the X of the remove
                // glyph.
                crossPath.Data = Geometry.Parse("M6 6l12 12M18 6L6 18");

                return chip;
            }
        }
    }
}
