/*
 * Builds in code the button for one tag option: clicking it runs the panel view model's add-tag
 * command with the option's name, and it shows that name beside the option's count text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.UserInterface.Controls;

public partial class SongDetailPanelView
{
    private partial class TagOptionViewBuilder
    {
        public static object BuildTagOptionButton(IServiceProvider serviceProvider)
        {
            var button = new Button();

            button.Classes.Add("bare");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(6, 5, 6, 5);

            // The button's own DataContext is the tag option, so the command is reached through
            // the DataContext of the element named "TagOptions", and the service provider passed
            // in is used to resolve that name.
            var commandBinding = new ReflectionBindingExtension("DataContext." + nameof(SongDetailPanelViewModel.AddTagCommand))
            {
                ElementName = "TagOptions"
            }.ProvideValue(serviceProvider);
            button.Bind(Button.CommandProperty, commandBinding);

            // This binding resolves against the item's DataContext, so AddTagCommand receives the
            // option's Name.
            button.Bind(Button.CommandParameterProperty, new Binding(nameof(TagOption.Name)));

            var grid = new Grid();
            button.Content = grid;
            // The star column gives the name all leftover width, while the auto column sizes to
            // the count text and keeps it at the right edge.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            };

            var labelText = new TextBlock();
            grid.Children.Add(labelText);
            labelText.Bind(TextBlock.TextProperty, new Binding(nameof(TagOption.Name)));
            labelText.FontSize = 12;
            // A resource observable follows theme or resource changes after the item is built.
            labelText.Bind(TextBlock.ForegroundProperty, labelText.GetResourceObservable("TextSecondary"));

            var detailText = new TextBlock();
            grid.Children.Add(detailText);
            // Without this the count text would sit in column 0 on top of the name.
            Grid.SetColumn(detailText, 1);
            detailText.Bind(TextBlock.TextProperty, new Binding(nameof(TagOption.CountText)));
            detailText.FontSize = 11;
            detailText.Bind(TextBlock.ForegroundProperty, detailText.GetResourceObservable("TextDim"));

            return button;
        }
    }
}
