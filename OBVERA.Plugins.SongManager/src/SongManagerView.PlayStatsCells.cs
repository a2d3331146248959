/*
 * Builds, in code, the Avalonia controls for the song manager's mastery, last-played and
 * play-count cells. The mastery content is one panel that holds a stats block with a thin progress
 * bar and a fallback "Not played yet" label. The last-played and play-count cells wrap a text
 * block in a ContentControl whose content comes from CreateRowInfoBinding. That lets the
 * template's text bindings resolve against the SongRowInfo produced by SongRowInfoConverter. Text
 * and track colors are looked up from theme resources by key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace OBVERA.Plugins.SongManager;

public partial class SongManagerView
{
    private sealed partial class RowCellBuilders
    {
        public static object BuildMasteryContent(IServiceProvider serviceProvider)
        {
            // The details block and the fallback label sit on top of each other in this Panel, so
            // their bound visibility decides which one is seen.
            var root = new Panel();

            var details = new StackPanel { Spacing = 5d };
            root.Children.Add(details);
            details.Bind(Visual.IsVisibleProperty, RowBinding("HasStats"));

            var header = new DockPanel();
            details.Children.Add(header);

            // This is added and docked right before the primary text because the last DockPanel
            // child fills the remaining space; swapping the order would change the layout.
            var secondaryText = new TextBlock();
            header.Children.Add(secondaryText);
            DockPanel.SetDock(secondaryText, Dock.Right);
            secondaryText.Bind(TextBlock.TextProperty, RowBinding("PlaysText"));
            secondaryText.FontSize = 12d;
            secondaryText.Bind(TextBlock.ForegroundProperty, secondaryText.GetResourceObservable("TextDim"));

            var primaryText = new TextBlock();
            header.Children.Add(primaryText);
            primaryText.Bind(TextBlock.TextProperty, RowBinding("MasteryText"));
            primaryText.FontSize = 12d;
            primaryText.FontWeight = FontWeight.SemiBold;
            primaryText.Bind(TextBlock.ForegroundProperty, primaryText.GetResourceObservable("TextPrimary"));

            var progressTrack = new Border();
            details.Children.Add(progressTrack);
            progressTrack.Height = 4d;
            progressTrack.CornerRadius = new CornerRadius(2d, 2d, 2d, 2d);
            // Clipping together with the rounded corners keeps the fill inside the track's pill
            // shape.
            progressTrack.ClipToBounds = true;
            progressTrack.Bind(Border.BackgroundProperty, progressTrack.GetResourceObservable("SurfaceRaised"));

            var progressFill = new Border();
            progressTrack.Child = progressFill;
            progressFill.Bind(Border.BackgroundProperty, RowBinding("MasteryBrush"));
            progressFill.CornerRadius = new CornerRadius(2d, 2d, 2d, 2d);
            // Setting the origin at the left edge, vertically centered, makes a scale below one
            // shrink the fill toward the left, so the bar fills from zero.
            progressFill.RenderTransformOrigin = new RelativePoint(0d, 0.5, RelativeUnit.Relative);
            // The fill has no width of its own and stretches across the track; the bound transform
            // sets how much of that width shows.
            progressFill.Bind(Visual.RenderTransformProperty, RowBinding("MasteryScale"));

            var notPlayedText = new TextBlock();
            root.Children.Add(notPlayedText);
            notPlayedText.Text = "Not played yet";
            notPlayedText.Bind(Visual.IsVisibleProperty, RowBinding("NoStats"));
            notPlayedText.FontSize = 12d;
            notPlayedText.Bind(TextBlock.ForegroundProperty, notPlayedText.GetResourceObservable("TextDim"));

            return root;
        }

        public static object BuildLastPlayedCell(IServiceProvider serviceProvider)
        {
            var container = new ContentControl
            {
                Margin = new Thickness(8d, 0d, 8d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The content is the converted row info rather than the raw row, so the template below
            // builds its text against SongRowInfo.
            container.Bind(ContentControl.ContentProperty, CreateRowInfoBinding());
            // The template ignores its arguments and builds a new text block each time it is
            // applied.
            container.ContentTemplate =
                new FuncDataTemplate<SongRowInfo>((_, _) => (Control)BuildLastPlayedText(serviceProvider));

            return container;
        }

        public static object BuildLastPlayedText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();

            textBlock.Bind(TextBlock.TextProperty, RowBinding("LastPlayedText"));
            textBlock.FontSize = 12d;
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextSecondary"));
            // The tooltip and the text come from separate properties of the same row info.
            textBlock.Bind(ToolTip.TipProperty, RowBinding("LastPlayedTip"));

            return textBlock;
        }

        public static object BuildPlayCountCell(IServiceProvider serviceProvider)
        {
            var container = new ContentControl
            {
                Margin = new Thickness(6d, 0d, 6d, 0d),
                VerticalAlignment = VerticalAlignment.Center,
            };

            container.Bind(ContentControl.ContentProperty, CreateRowInfoBinding());
            container.ContentTemplate =
                new FuncDataTemplate<SongRowInfo>((_, _) => (Control)BuildPlayCountText(serviceProvider));

            return container;
        }

        public static object BuildPlayCountText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, RowBinding("PlayCountText"));
            textBlock.FontSize = 12d;
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextSecondary"));
            return textBlock;
        }

        /// <summary>
        /// Paths resolve against the control's inherited DataContext.
        /// </summary>
        private static Binding RowBinding(string path) => new(path);

        internal static MultiBinding CreateRowInfoBinding()
        {
            // This walks up to the nearest SongManagerView and reads RowVersion from its
            // DataContext, so a change there re-runs the converter for each cell using this
            // binding.
            var viewModelBinding = new Binding("DataContext.RowVersion")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SongManagerView) }
            };

            // The empty Binding supplies the cell's own DataContext as the first value and the
            // view model's RowVersion comes second; the converter receives them in that order.
            return new MultiBinding
            {
                Converter = SongRowInfoConverter.Instance,
                Bindings =
                {
                    new Binding(),
                    viewModelBinding,
                },
            };
        }
    }
}
