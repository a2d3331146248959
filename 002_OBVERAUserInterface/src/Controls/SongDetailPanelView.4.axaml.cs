using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using OBVERA.UserInterface.ViewModels;
using CompiledAvaloniaXaml;

namespace OBVERA.UserInterface.Controls;

public partial class SongDetailPanelView
{
    /// <summary>
    /// Builds the per-item visuals for the tag choices; each build returns a new, unshared tree.
    /// </summary>
    private class TagOptionViewBuilder
    {
        public static object BuildTagOptionButton(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Button();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            var button = (Button)root;
            context.PushParent(button);

            button.Classes.Add("bare");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Stretching the content lets the grid fill the button, so the second column sits at
            // the right edge.
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(6, 5, 6, 5);

            // The item's DataContext is the tag choice, so the command is reached through the
            // DataContext of the element named "TagOptions". If that DataContext is not a
            // SongDetailPanelViewModel, the button has no command.
            var commandExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .ElementName(context.AvaloniaNameScope, "TagOptions")
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<SongDetailPanelViewModel>()
                .Property(XamlIlHelpers.bnj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // Each extension reads its target property from the context during ProvideValue. The
            // property is cleared right after so the next extension does not see a stale target.
            context.ProvideTargetProperty = Button.CommandProperty;
            var commandBinding = commandExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            button.Bind(Button.CommandProperty, commandBinding);

            // Same path as the main label, so the command receives exactly the text the button
            // shows.
            var parameterExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property<TagOption, string>(XamlIlHelpers.bnm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor, false)
                .Build());
            context.ProvideTargetProperty = Button.CommandParameterProperty;
            var parameterBinding = parameterExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            XamlDynamicSetters.ApplyCommandParameter(button, parameterBinding);

            // Every PushParent is matched by a PopParent in reverse order, grid before button, to
            // keep the parent stack aligned with nesting.
            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            button.Content = grid;
            context.PushParent(grid);
            // The Auto column takes the detail text's own width, and the Star column gives the
            // label whatever is left.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            };

            var labelText = new TextBlock();
            ((ISupportInitialize)labelText).BeginInit();
            grid.Children.Add(labelText);
            context.PushParent(labelText);
            var labelExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property<TagOption, string>(XamlIlHelpers.bnm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor, false)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            var labelBinding = labelExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            labelText.Bind(TextBlock.TextProperty, labelBinding);
            labelText.FontSize = 12;
            // A dynamic resource follows theme or resource changes after the item is built.
            var labelForeground = new DynamicResourceExtension("TextSecondary");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            var labelForegroundBinding = labelForeground.ProvideValue(context);
            context.ProvideTargetProperty = null;
            labelText.Bind(TextBlock.ForegroundProperty, labelForegroundBinding);
            context.PopParent();
            ((ISupportInitialize)labelText).EndInit();

            var detailText = new TextBlock();
            ((ISupportInitialize)detailText).BeginInit();
            grid.Children.Add(detailText);
            context.PushParent(detailText);
            Grid.SetColumn(detailText, 1);
            var detailExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property<TagOption, string>(XamlIlHelpers.bno(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor, false)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            var detailBinding = detailExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            detailText.Bind(TextBlock.TextProperty, detailBinding);
            detailText.FontSize = 11;
            var detailForeground = new DynamicResourceExtension("TextDim");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            var detailForegroundBinding = detailForeground.ProvideValue(context);
            context.ProvideTargetProperty = null;
            detailText.Bind(TextBlock.ForegroundProperty, detailForegroundBinding);
            context.PopParent();
            ((ISupportInitialize)detailText).EndInit();

            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        public static object BuildTagWrapPanel2(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            // Orientation is set at Template priority, so a local value or style on the panel can
            // still override it.
            context.IntermediateRoot = new WrapPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            ((AvaloniaObject)root).SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
