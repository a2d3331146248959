/*
 * Builds in code the controls for three table cells: a local row's title and charter, an update
 * row's match chip or confirm button, and an update row's action buttons. The static templates
 * call the builders with null, and the builders never use that argument. Text and visibility bind
 * to the row the cell shows. Commands bind through ViewModelBinding to the DataContext of the
 * nearest UserControl ancestor, and each button passes its own row as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;
namespace OBVERA.Plugins.Ignition;
public partial class IgnitionView : UserControl
{
    /// <summary>
    /// Each template is shared but builds a fresh control tree every time a cell is realised, so no
    /// controls are shared between rows.
    /// </summary>
    private static readonly FuncDataTemplate<LocalRow> LocalTitleTemplate = new((_, _) => (Control)CellBuilders.BuildLocalTitleCell(null));
    private static readonly FuncDataTemplate<UpdateRow> UpdateChipTemplate = new((_, _) => (Control)CellBuilders.BuildUpdateChipCell(null));
    private static readonly FuncDataTemplate<UpdateRow> UpdateActionsTemplate = new((_, _) => (Control)CellBuilders.BuildUpdateActionsCell(null));

    private partial class CellBuilders {
        /// <summary>
        /// Prefixes the path with "DataContext.", so "OpenUpdateCommand" becomes
        /// "DataContext.OpenUpdateCommand" on the nearest UserControl ancestor rather than on the
        /// row. It resolves only once the cell sits inside such an ancestor.
        /// </summary>
        private static Binding ViewModelBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        public static object BuildLocalTitleCell(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12.0, 0.0, 0.0, 0.0)
            };

            var title = new TextBlock
            {
                FontSize = 13.0,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var charter = new TextBlock
            {
                FontSize = 11.0,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            charter.Bind(TextBlock.TextProperty, new Binding("Charter"));
            // The foreground follows the "TextDim" resource lookup, so it updates if that resource
            // changes instead of keeping its first value.
            charter.Bind(TextBlock.ForegroundProperty, charter.GetResourceObservable("TextDim"));
            ToolTip.SetTip(charter, "The charter name inside your file");
            panel.Children.Add(charter);

            return panel;
        }

        public static object BuildUpdateChipCell(IServiceProvider serviceProvider)
        {
            var panel = new Panel
            {
                Margin = new Thickness(12.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var chip = new Border();
            chip.Classes.Add("chip");
            // Both class bindings may apply at once; styling decides which wins if IsById and
            // IsExact are both true.
            chip.BindClass("id", new Binding("IsById"), null);
            chip.BindClass("exact", new Binding("IsExact"), null);
            // The "!" negates IsFuzzy, and the confirm button below binds the same flag unnegated.
            // Exactly one of the chip and the button is visible, and both show the same ChipText.
            chip.Bind(Visual.IsVisibleProperty, new Binding("!IsFuzzy"));
            var chipText = new TextBlock();
            chipText.Bind(TextBlock.TextProperty, new Binding("ChipText"));
            chip.Child = chipText;
            panel.Children.Add(chip);

            var confirm = new Button();
            confirm.Classes.Add("fuzzy");
            confirm.Bind(ContentControl.ContentProperty, new Binding("ChipText"));
            confirm.Bind(Visual.IsVisibleProperty, new Binding("IsFuzzy"));
            ToolTip.SetTip(confirm, "Confirm this match. The Ignition ID is saved on the song.");
            confirm.Bind(Button.CommandProperty, ViewModelBinding("ConfirmUpdateMatchCommand"));
            // An empty binding passes the row itself as the command parameter, which tells the
            // shared view-model command which row was clicked.
            confirm.Bind(Button.CommandParameterProperty, new Binding());
            panel.Children.Add(confirm);

            return panel;
        }

        public static object BuildUpdateActionsCell(IServiceProvider serviceProvider)
        {
            // The 12-unit right margin mirrors the 12-unit left margin of the other cells.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0,
                Margin = new Thickness(0.0, 0.0, 12.0, 0.0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            var ignore = new Button
            {
                Content = "Ignore This Version"
            };
            ignore.Classes.Add("quiet");
            ToolTip.SetTip(ignore, "Hide this version. A later one shows up again.");
            // Both action buttons reach view-model commands and pass the row in the same way as
            // the confirm button.
            ignore.Bind(Button.CommandProperty, ViewModelBinding("IgnoreVersionCommand"));
            ignore.Bind(Button.CommandParameterProperty, new Binding());
            panel.Children.Add(ignore);

            var open = new Button
            {
                Content = "Open ↗"
            };
            open.Classes.Add("ghost");
            open.Classes.Add("small");
            ToolTip.SetTip(open, "Open this song's page on Ignition");
            open.Bind(Button.CommandProperty, ViewModelBinding("OpenUpdateCommand"));
            open.Bind(Button.CommandParameterProperty, new Binding());
            panel.Children.Add(open);

            return panel;
        }
    }
}
