/*
 * Builds, in code, the controls for a song grid's rating and tags cells, each bound to the row's
 * data context. The rating cell is a horizontal row of five star borders that share one
 * pointer-press handler, with each star's fill bound to its own StarN property. The tags cell
 * wraps the row in a SongRowInfo by way of a multi-binding that also watches the hosting view's
 * RowVersion. A data template then lays that info out as a horizontal list of text chips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace OBVERA.Plugins.SongManager
{
    public partial class SongManagerView : Avalonia.Controls.UserControl, OBVERA.Core.Interfaces.Ui.IClosableView
    {
        private Control CreateRatingCell()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Bind(ToolTip.TipProperty, new Binding("RatingTip"));

            // The stars differ only by Tag, which holds their 1 to 5 position, and by the fill
            // property they bind.
            panel.Children.Add(CreateStar("1", "Star1"));
            panel.Children.Add(CreateStar("2", "Star2"));
            panel.Children.Add(CreateStar("3", "Star3"));
            panel.Children.Add(CreateStar("4", "Star4"));
            panel.Children.Add(CreateStar("5", "Star5"));
            return panel;
        }

        private Border CreateStar(string tag, string fillPath)
        {
            var star = new Border();
            star.Classes.Add("star");
            star.Tag = tag;
            // Direct plus Bubble lets the handler run whether the press lands on the border itself
            // or bubbles up from its Path child.
            star.AddHandler(InputElement.PointerPressedEvent, OnStarPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Uniform stretch scales the shared star geometry to the border's size while keeping
            // its proportions.
            var shape = new Avalonia.Controls.Shapes.Path { Data = OBVERA.UserInterface.Controls.SongDetailPanelView.StarGeometry, Stretch = Avalonia.Media.Stretch.Uniform };
            shape.Bind(Shape.FillProperty, new Binding(fillPath));
            star.Child = shape;
            return star;
        }

        private Control CreateTagsCell()
        {
            var content = new ContentControl
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true
            };

            // Passing the row itself and the view model's RowVersion through one converter means a bump
            // of RowVersion rebuilds the row's tag info even when the song object is unchanged.
            var rowBinding = new MultiBinding { Converter = SongRowInfoConverter.Instance };
            // A path-less binding passes the row's data context itself as the converter's first
            // value.
            rowBinding.Bindings.Add(new Binding());
            // This search only resolves when the cell sits inside a SongManagerView in the visual
            // tree.
            rowBinding.Bindings.Add(new Binding("DataContext.RowVersion")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(SongManagerView),
                    Tree = TreeType.Visual
                }
            });
            content.Bind(ContentControl.ContentProperty, rowBinding);

            // The template only matches when the converter's result is a SongRowInfo.
            content.ContentTemplate = new FuncDataTemplate<SongRowInfo>((_, _) => CreateTagList());
            return content;
        }

        private static Control CreateTagList()
        {
            var list = new ItemsControl();
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
            list.ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            });
            // The item template accepts items of any type.
            list.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateTagChip());
            return list;
        }

        private static Control CreateTagChip()
        {
            var chip = new Border();
            chip.Classes.Add("tagchip");

            var text = new TextBlock();
            chip.Child = text;
            // A path-less binding shows the whole tag item as the chip's text.
            text.Bind(TextBlock.TextProperty, new Binding());
            return chip;
        }
    }
}
