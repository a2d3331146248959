/*
 * Builds, in code, the small round badge that stands for one arrangement, together with the
 * tooltip card that describes it. Every text, visibility and brush is bound against whatever data
 * context the badge receives, so one static builder serves every arrangement. The card stacks a
 * header, a tuning line, a row of string notes and a tones line. The badge overlays a circle
 * holding the short label with an optional corner marker.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces.Ui;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace OBVERA.Plugins.SongManager
{
    public partial class SongManagerView : UserControl, IClosableView
    {
        // Badge for a single arrangement, with a tooltip card describing it.
        private static Control BuildArrangementBadge()
        {
            // A Panel overlays its children, so the marker added later is drawn on top of the
            // circle rather than beside it.
            var badge = new Panel();
            ToolTip.SetShowDelay(badge, 250);
            ToolTip.SetPlacement(badge, PlacementMode.Bottom);

            var card = new StackPanel
            {
                Spacing = 7,
                MinWidth = 230,
                MaxWidth = 310,
                Margin = new Thickness(2)
            };
            ToolTip.SetTip(badge, card);

            // Header: name on the left, type on the right
            var header = new DockPanel();

            // The type text is added before the name because DockPanel lays out children in order
            // and lets the last child fill the rest. The name therefore takes the space left of
            // the right-docked type.
            var typeText = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            DockPanel.SetDock(typeText, Dock.Right);
            typeText.Bind(TextBlock.TextProperty, new Binding("Type"));
            // Resource observables keep the colour tied to the named resource, so it updates if
            // that resource changes, unlike a one-time lookup.
            typeText.Bind(TextBlock.ForegroundProperty, typeText.GetResourceObservable("TextMuted"));
            header.Children.Add(typeText);

            var nameText = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.Bold
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("BadgeTitle"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
            header.Children.Add(nameText);

            card.Children.Add(header);

            // The negative top margin pulls the tuning line up into the card's 7-pixel spacing,
            // tucking it under the header.
            var tuningText = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(0, -3, 0, 0)
            };
            tuningText.Bind(TextBlock.TextProperty, new Binding("TuningDisplay"));
            // The line collapses when TuningDisplay is null or empty instead of leaving a blank
            // row.
            tuningText.Bind(Visual.IsVisibleProperty, new Binding("TuningDisplay") { Converter = StringConverters.IsNotNullOrEmpty });
            tuningText.Bind(TextBlock.ForegroundProperty, tuningText.GetResourceObservable("TextMuted"));
            card.Children.Add(tuningText);

            // Tuning notes from the lowest to the highest string
            var tuningGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            // Visibility follows the size of StringNotes rather than a separate flag.
            tuningGrid.Bind(Visual.IsVisibleProperty, new Binding("StringNotes.Count"));

            var lowCap = new TextBlock { Text = "LOW" };
            lowCap.Classes.Add("stringcap");
            Grid.SetColumn(lowCap, 0);
            tuningGrid.Children.Add(lowCap);

            // The item template ignores its parameters and builds a new note box for each entry.
            // The cast requires CreateTuningStringsPanel to return a Panel, or the cast throws.
            var notes = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CreateTuningStringsPanel()),
                ItemTemplate = new FuncDataTemplate<TuningStringNote>((note, scope) => CreateTuningStringNoteBox())
            };
            Grid.SetColumn(notes, 1);
            notes.Bind(ItemsControl.ItemsSourceProperty, new Binding("StringNotes"));
            tuningGrid.Children.Add(notes);

            var highCap = new TextBlock { Text = "HIGH" };
            highCap.Classes.Add("stringcap");
            Grid.SetColumn(highCap, 2);
            tuningGrid.Children.Add(highCap);

            card.Children.Add(tuningGrid);

            // The tones line is hidden when Tones is null or empty, like the tuning line.
            var extraText = new TextBlock { FontSize = 11 };
            extraText.Bind(TextBlock.TextProperty, new Binding("Tones"));
            extraText.Bind(Visual.IsVisibleProperty, new Binding("Tones") { Converter = StringConverters.IsNotNullOrEmpty });
            extraText.Bind(TextBlock.ForegroundProperty, extraText.GetResourceObservable("TextSecondary"));
            card.Children.Add(extraText);

            // Round badge with the short label
            var circle = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1.5)
            };
            // A binding with no path passes the whole data context to the converter. The parameter
            // selects which brush it returns: "bg", "ring" or "fg" for the label below.
            circle.Bind(Border.BackgroundProperty, new Binding { Converter = ArrangementBadgeBrushConverter.Instance, ConverterParameter = "bg" });
            circle.Bind(Border.BorderBrushProperty, new Binding { Converter = ArrangementBadgeBrushConverter.Instance, ConverterParameter = "ring" });

            var label = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeight.Bold
            };
            label.Bind(TextBlock.TextProperty, new Binding("BadgeLetter"));
            label.Bind(TextBlock.ForegroundProperty, new Binding { Converter = ArrangementBadgeBrushConverter.Instance, ConverterParameter = "fg" });
            circle.Child = label;
            badge.Children.Add(circle);

            // Small marker in the top right corner
            var marker = new Border
            {
                Width = 11,
                Height = 11,
                CornerRadius = new CornerRadius(5.5),
                Background = new ImmutableSolidColorBrush(0xFFFFE54C),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -1, -1, 0)
            };
            // The marker shows only when IsBonus is true.
            marker.Bind(Visual.IsVisibleProperty, new Binding("IsBonus"));
            marker.Child = new TextBlock
            {
                Text = "+",
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF1B2733),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1.5, 0, 0)
            };
            badge.Children.Add(marker);

            return badge;
        }
    }
}
