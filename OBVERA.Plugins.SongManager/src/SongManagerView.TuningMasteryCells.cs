/*
 * Builds, in code, the Avalonia controls for a song row's tuning and mastery cells, with every
 * value bound to the row's DataContext. The tuning cell uses a one-row grid of string boxes
 * showing note and offset, plus a rounded badge whose colours and tooltip come from
 * SongCellConverter keyed by a parameter string. The mastery cell joins the song item with the
 * view-wide RowVersion into one content value that its template renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using OBVERA.Core.Interfaces.Ui;

namespace OBVERA.Plugins.SongManager;

public partial class SongManagerView : UserControl, IClosableView
{
    private static Control CreateTuningStringsPanel()
    {
        // Rows = 1 with no column count lays all children side by side in equal-width columns.
        return new UniformGrid { Rows = 1 };
    }

    private static Control CreateTuningStringNoteBox()
    {
        var border = new Border();
        border.Classes.Add("stringbox");
        // Adds the "changed" style class while Changed is true and removes it otherwise, so styles
        // can mark a string whose tuning differs.
        border.BindClass("changed", new Binding("Changed"), null);
        // Margins of 1.5 on each side leave a 3-unit gap between neighbouring boxes.
        border.Margin = new Thickness(1.5, 0, 1.5, 0);

        var stack = new StackPanel();
        border.Child = stack;

        var noteText = new TextBlock();
        stack.Children.Add(noteText);
        noteText.Classes.Add("note");
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));

        var offsetText = new TextBlock();
        stack.Children.Add(offsetText);
        offsetText.Classes.Add("offset");
        offsetText.Bind(TextBlock.TextProperty, new Binding("Offset"));

        return border;
    }

    private static Control CreateTuningBadge()
    {
        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
            Height = 22,
            Padding = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(11)
        };

        // Hides the badge when TuningShortName is null or empty, so untuned rows show no empty
        // pill.
        badge.Bind(Visual.IsVisibleProperty, new Binding("TuningShortName") { Converter = StringConverters.IsNotNullOrEmpty });
        // A Binding with no path hands the whole row item to the converter; the parameter picks
        // which value it returns.
        badge.Bind(Border.BackgroundProperty, new Binding
        {
            Converter = SongCellConverter.Instance,
            ConverterParameter = "TuningBackground"
        });
        badge.Bind(ToolTip.TipProperty, new Binding
        {
            Converter = SongCellConverter.Instance,
            ConverterParameter = "TuningTip"
        });

        var tuningText = new TextBlock();
        badge.Child = tuningText;
        tuningText.Bind(TextBlock.TextProperty, new Binding("TuningShortName"));
        tuningText.FontSize = 12;
        tuningText.VerticalAlignment = VerticalAlignment.Center;
        tuningText.Bind(TextBlock.ForegroundProperty, new Binding
        {
            Converter = SongCellConverter.Instance,
            ConverterParameter = "TuningForeground"
        });

        return badge;
    }

    private static Control CreateMasteryCell()
    {
        var cell = new ContentControl
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        // The converter reruns whenever either source changes, so bumping RowVersion rebuilds
        // every row's mastery content even when the song item itself is unchanged.
        var rowInfo = new MultiBinding { Converter = SongRowInfoConverter.Instance };
        rowInfo.Bindings.Add(new Binding());
        // Walks up the visual tree to the enclosing SongManagerView so every row reads the same
        // RowVersion from the view's DataContext rather than from the song item.
        rowInfo.Bindings.Add(new Binding("DataContext.RowVersion")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(SongManagerView),
                Tree = TreeType.Visual
            }
        });
        cell.Bind(ContentControl.ContentProperty, rowInfo);

        cell.ContentTemplate = new FuncDataTemplate<SongRowInfo>((_, _) => (Control)RowCellBuilders.BuildMasteryContent(null!));

        return cell;
    }
}
