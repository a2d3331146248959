/*
 * Builds in code the visual for one arrangement card inside SongDetailPanelView. The card has a
 * header row with a letter badge, the name, a tuning badge or lyrics link and a DD marker,
 * followed by a mastery progress row and an expandable list of detail rows. Data values come from
 * bindings by property name on ArrangementCard, resolved against each control's data context, and
 * colors come from resource observables that follow resource changes. The hosting view is taken
 * from the XAML service provider, so taps reach its OnArrangementCardTapped handler and its brush
 * converters can be looked up.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using OBVERA.Core.Utils;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.UserInterface.Controls;

public partial class SongDetailPanelView : UserControl
{
    private partial class TemplateBuilder
    {
        /// <summary>
        /// Called with the service provider of the template being instantiated, and returns the
        /// root Border typed as object, so a fresh card tree is built for every item.
        /// </summary>
        public static object BuildArrangementCard(IServiceProvider serviceProvider)
        {
            // The provider must supply a root object provider whose root is a SongDetailPanelView,
            // otherwise the null-forgiving access or the cast throws while the template is being
            // built.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var view = (SongDetailPanelView)rootProvider.RootObject;

            var card = new Border
            {
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(8, 8, 8, 8),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            BindResource(card, Border.BackgroundProperty, "AppBackground");
            BindResource(card, Border.BorderBrushProperty, "BorderSubtle");
            // The "lyrics" and "expandable" classes turn on and off as IsVocals and CanExpand
            // change, so styles selecting those classes can restyle the card.
            StyledElementExtensions.BindClass(card, "lyrics", CardBinding(nameof(ArrangementCard.IsVocals)), null);
            StyledElementExtensions.BindClass(card, "expandable", CardBinding(nameof(ArrangementCard.CanExpand)), null);
            // Listening for both direct and bubbled taps lets a tap on any child inside the card
            // reach the view. The false argument keeps taps already marked handled by a child from
            // arriving.
            card.AddHandler(
                InputElement.TappedEvent,
                new EventHandler<TappedEventArgs>(view.OnArrangementCardTapped),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                false);
            card.Bind(ToolTip.TipProperty, CardBinding(nameof(ArrangementCard.TooltipText)));

            var content = new StackPanel { Spacing = 8.0 };
            card.Child = content;

            // The badge, the tuning or lyrics slot and the DD marker are sized to their content,
            // and the title's star column takes whatever width is left.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            content.Children.Add(header);

            var letterBadge = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(5, 5, 5, 5)
            };
            header.Children.Add(letterBadge);
            var letterBackground = CardBinding(nameof(ArrangementCard.Letter));
            // The same converter is used here with parameter "bg" for the badge fill and below
            // with no parameter for the text, so one letter value yields a matching pair of
            // brushes.
            letterBackground.Converter = (IValueConverter)view.FindResource("ArrangementLetterBrushConverter")!;
            letterBackground.ConverterParameter = "bg";
            letterBadge.Bind(Border.BackgroundProperty, letterBackground);

            var letter = new TextBlock
            {
                FontSize = 12.0,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            letterBadge.Child = letter;
            letter.Bind(TextBlock.TextProperty, CardBinding(nameof(ArrangementCard.Letter)));
            var letterForeground = CardBinding(nameof(ArrangementCard.Letter));
            letterForeground.Converter = (IValueConverter)view.FindResource("ArrangementLetterBrushConverter")!;
            letter.Bind(TextBlock.ForegroundProperty, letterForeground);

            // The title sits in the star-sized column, so character-ellipsis trimming shortens
            // long names instead of pushing the later columns out of view.
            var title = new TextBlock
            {
                Margin = new Thickness(8, 0, 8, 0),
                FontSize = 13.0,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            header.Children.Add(title);
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, CardBinding(nameof(ArrangementCard.Name)));
            BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");

            var tuningBadge = new Border
            {
                Height = 20,
                Padding = new Thickness(7, 0, 7, 0),
                CornerRadius = new CornerRadius(10, 10, 10, 10)
            };
            header.Children.Add(tuningBadge);
            Grid.SetColumn(tuningBadge, 2);
            tuningBadge.Bind(Visual.IsVisibleProperty, CardBinding(nameof(ArrangementCard.HasTuning)));
            // The family value, not the tuning text, picks the badge colors, again through one
            // converter with "bg" for the fill and no parameter for the text.
            var tuningBackground = CardBinding(nameof(ArrangementCard.Family));
            tuningBackground.Converter = (IValueConverter)view.FindResource("TuningFamilyBrushConverter")!;
            tuningBackground.ConverterParameter = "bg";
            tuningBadge.Bind(Border.BackgroundProperty, tuningBackground);

            var tuning = new TextBlock
            {
                FontSize = 11.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            tuningBadge.Child = tuning;
            tuning.Bind(TextBlock.TextProperty, CardBinding(nameof(ArrangementCard.TuningText)));
            var tuningForeground = CardBinding(nameof(ArrangementCard.Family));
            tuningForeground.Converter = (IValueConverter)view.FindResource("TuningFamilyBrushConverter")!;
            tuning.Bind(TextBlock.ForegroundProperty, tuningForeground);

            var lyricsLink = new TextBlock
            {
                Text = "Lyrics ›",
                FontSize = 12.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(lyricsLink);
            // The lyrics link shares column 2 with the tuning badge. Which of the two appears
            // depends on IsVocals and HasTuning, each bound to its own element's visibility.
            Grid.SetColumn(lyricsLink, 2);
            BindResource(lyricsLink, TextBlock.ForegroundProperty, "AccentText");
            lyricsLink.Bind(Visual.IsVisibleProperty, CardBinding(nameof(ArrangementCard.IsVocals)));

            var dynamicDifficulty = new TextBlock
            {
                Text = "DD",
                FontSize = 11.0,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            header.Children.Add(dynamicDifficulty);
            Grid.SetColumn(dynamicDifficulty, 3);
            BindResource(dynamicDifficulty, TextBlock.ForegroundProperty, "Success");
            dynamicDifficulty.Bind(Visual.IsVisibleProperty, CardBinding(nameof(ArrangementCard.HasDd)));
            ToolTip.SetTip(dynamicDifficulty, "Has dynamic difficulty");

            var progressRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            content.Children.Add(progressRow);
            // The whole stats row, both bar and text, collapses when ShowStats is false.
            progressRow.Bind(Visual.IsVisibleProperty, CardBinding(nameof(ArrangementCard.ShowStats)));

            var progress = new ProgressBar { VerticalAlignment = VerticalAlignment.Center };
            progressRow.Children.Add(progress);
            progress.Classes.Add("thin");
            // ProgressBar keeps its default range of 0 to 100, so a MasteryPercent of 75 fills
            // three quarters of the bar.
            progress.Bind(RangeBase.ValueProperty, CardBinding(nameof(ArrangementCard.MasteryPercent)));
            BindResource(progress, TemplatedControl.BackgroundProperty, "SurfaceRaised");
            BindResource(progress, TemplatedControl.ForegroundProperty, "Accent");

            var progressText = new TextBlock
            {
                Margin = new Thickness(10, 0, 0, 0),
                FontSize = 12.0
            };
            progressRow.Children.Add(progressText);
            Grid.SetColumn(progressText, 1);
            progressText.Bind(TextBlock.TextProperty, CardBinding(nameof(ArrangementCard.StatsText)));
            BindResource(progressText, TextBlock.ForegroundProperty, "TextSecondary");

            var details = new ItemsControl { Margin = new Thickness(0, 2, 0, 0) };
            content.Children.Add(details);
            details.Bind(ItemsControl.ItemsSourceProperty, CardBinding(nameof(ArrangementCard.Details)));
            details.Bind(Visual.IsVisibleProperty, CardBinding(nameof(ArrangementCard.IsExpanded)));
            // Each detail item gets a new row from TagOptionViewBuilder. The lambda ignores the
            // item, so the row reaches its ArrangementDetailRow through the data context set by
            // the ItemsControl.
            details.ItemTemplate = new FuncDataTemplate<ArrangementDetailRow>((_, _) => (Control)TagOptionViewBuilder.BuildDetailRow(serviceProvider));

            return card;
        }

        /// <summary>
        /// Builds a one-step binding to an ArrangementCard property, so each bound control follows
        /// change notifications for that property.
        /// </summary>
        private static Binding CardBinding(string property) => new(property);

        /// <summary>
        /// Binding to the resource observable rather than reading the resource once lets the value
        /// update whenever the key resolves to a new object, for example after a theme change or a
        /// move in the tree.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string key) =>
            target.Bind(property, target.GetResourceObservable(key));
    }
}
