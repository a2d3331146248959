/*
 * Builds, in code, the Avalonia controls for a song row's status, title and subtitle cells. Each
 * cell host turns the row item and the enclosing view's RowVersion into a SongRowInfo through
 * SongRowInfoConverter. Its content template then creates the inner control, bound to that
 * SongRowInfo's properties. Status cells nest further: a horizontal chip list whose items are
 * styled Border chips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

using OBVERA.Core.Interfaces.Ui;
using OBVERA.LocalTools;
using OBVERA.UserInterface;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.Plugins.SongManager
{
    public partial class SongManagerView : UserControl, IClosableView
    {
        private sealed partial class RowCellBuilders
        {
            public static object BuildStatusCell(IServiceProvider serviceProvider)
            {
                var host = new ContentControl
                {
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The row item alone would convert once. Adding RowVersion as a second source
                // makes the MultiBinding run the converter again whenever that value changes, so
                // the cell can show fresh data for the same row object.
                var content = new MultiBinding { Converter = SongRowInfoConverter.Instance };
                content.Bindings.Add(new Binding());
                // The path is resolved on the nearest SongManagerView ancestor. Until the cell is
                // in that view's visual tree, this source has no value.
                content.Bindings.Add(new Binding("DataContext.RowVersion")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SongManagerView) }
                });
                host.Bind(ContentControl.ContentProperty, content);

                // A FuncDataTemplate<SongRowInfo> applies only when the converted content is a
                // SongRowInfo. A new chip list is built for each host that uses the template.
                host.ContentTemplate = new FuncDataTemplate<SongRowInfo>((_, _) => (Control)BuildStatusChipList(serviceProvider));
                return host;
            }

            public static object BuildStatusChipList(IServiceProvider serviceProvider)
            {
                var chips = new ItemsControl();
                // The data context here is the SongRowInfo set as the host's content, so
                // StatusChips is read from it.
                chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("StatusChips"));
                // Chips that do not fit in the cell's width are cut off at its edge instead of
                // drawing over neighbouring cells.
                chips.ClipToBounds = true;
                // The template builds a separate panel for each list, so no panel instance is
                // shared between rows.
                chips.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildChipPanel(serviceProvider));
                chips.ItemTemplate = new FuncDataTemplate<StatusChip>((_, _) => (Control)BuildStatusChip(serviceProvider));
                return chips;
            }

            public static object BuildChipPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Values set at Template priority rank below local values, so a value set directly
                // on the panel still takes precedence.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
                return panel;
            }

            public static object BuildStatusChip(IServiceProvider serviceProvider)
            {
                var chip = new Border();
                // The statuschip class lets styles give chips their shape and padding. Only
                // colours and text are set here.
                chip.Classes.Add("statuschip");
                chip.Bind(Border.BackgroundProperty, new Binding("Background"));
                // Each chip shows its Tip as a tooltip. Background, label text and foreground also
                // come from the StatusChip.
                chip.Bind(ToolTip.TipProperty, new Binding("Tip"));

                var label = new TextBlock();
                chip.Child = label;
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.FontSize = 11;
                label.FontWeight = FontWeight.SemiBold;
                label.VerticalAlignment = VerticalAlignment.Center;
                label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground"));
                return chip;
            }

            public static object BuildTitleRow(IServiceProvider serviceProvider)
            {
                var host = new ContentControl
                {
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var content = new MultiBinding { Converter = SongRowInfoConverter.Instance };
                content.Bindings.Add(new Binding());
                content.Bindings.Add(new Binding("DataContext.RowVersion")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SongManagerView) }
                });
                host.Bind(ContentControl.ContentProperty, content);

                // This is the same converter-backed host as the status cell, with a single title
                // text block as its content.
                host.ContentTemplate = new FuncDataTemplate<SongRowInfo>((_, _) => (Control)BuildTitleText(serviceProvider));
                return host;
            }

            public static object BuildTitleText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                // The binding walks Song, Title and Value on the SongRowInfo, so a null link shows
                // no text.
                text.Bind(TextBlock.TextProperty, new Binding("Song.Title.Value"));
                text.FontSize = 12;
                // Following the TextSecondary resource as an observable lets the colour change
                // when the resource changes, such as on a theme switch.
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
                return text;
            }

            public static object BuildSubtitleRow(IServiceProvider serviceProvider)
            {
                var host = new ContentControl
                {
                    Margin = new Thickness(8, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                var content = new MultiBinding { Converter = SongRowInfoConverter.Instance };
                content.Bindings.Add(new Binding());
                content.Bindings.Add(new Binding("DataContext.RowVersion")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SongManagerView) }
                });
                host.Bind(ContentControl.ContentProperty, content);

                host.ContentTemplate = new FuncDataTemplate<SongRowInfo>((_, _) => (Control)BuildSubtitleText(serviceProvider));
                return host;
            }

            public static object BuildSubtitleText(IServiceProvider serviceProvider)
            {
                var text = new TextBlock();
                // This matches the title text block except that it shows the artist name instead
                // of the title.
                text.Bind(TextBlock.TextProperty, new Binding("Song.ArtistName.Value"));
                text.FontSize = 12;
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
                return text;
            }
        }
    }
}
