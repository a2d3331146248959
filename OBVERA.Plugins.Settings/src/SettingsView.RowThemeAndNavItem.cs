/*
 * Builds two pieces of the settings screen in code: the control theme that lays out every
 * SettingRow, and the control that shows one entry of the settings navigation list. The row
 * theme's template draws a Border whose padding and border are template-bound to the row's own
 * properties. Inside it is a two-by-two Grid with the title and help text on the left, the action
 * on the right, and an optional detail area across the second row. The navigation item binds to
 * its DataContext and to an ancestor view model, and each call returns a new tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using OBVERA.Plugins.Settings;

namespace OBVERA.Plugins.Settings;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Returns a new theme on every call, and the template lambda runs once for each SettingRow
    /// that uses it, so rows never share visual children. The Border takes its padding, brush and
    /// thickness through TemplateBindings, so a value set on a single SettingRow overrides these
    /// setter defaults.
    /// </summary>
    internal static ControlTheme CreateSettingRowTheme()
    {
        // The brush keys are DynamicResource lookups, so the border and text colours follow
        // resource changes at run time rather than being fixed when the theme is built.
        return new ControlTheme
        {
            TargetType = typeof(SettingRow),
            Setters =
            {
                new Setter
                {
                    // Thickness is left, top, right, bottom: 20 on the sides and 12 above and
                    // below. The border below it is top-only, so stacked rows get a one-pixel
                    // divider between them.
                    Property = TemplatedControl.PaddingProperty,
                    Value = new Avalonia.Thickness(20, 12, 20, 12)
                },
                new Setter
                {
                    Property = TemplatedControl.BorderBrushProperty,
                    Value = new DynamicResourceExtension("BorderSubtle")
                },
                new Setter
                {
                    Property = TemplatedControl.BorderThicknessProperty,
                    Value = new Avalonia.Thickness(0, 1, 0, 0)
                },
                new Setter
                {
                    Property = TemplatedControl.TemplateProperty,
                    Value = new FuncControlTemplate<SettingRow>((_, _) => new Border()
                    {
                        [!Decorator.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                        [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                        [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                        Child = new Grid
                        {
                            ColumnDefinitions =
                            [
                                new ColumnDefinition(1, GridUnitType.Star),
                                new ColumnDefinition(0, GridUnitType.Auto),
                            ],
                            RowDefinitions =
                            [
                                new RowDefinition(0, GridUnitType.Auto),
                                new RowDefinition(0, GridUnitType.Auto),
                            ],
                            Children =
                            {
                                new StackPanel
                                {
                                    // Column 0 is star-sized and column 1 is auto-sized, so the
                                    // action gets its desired width and the text gets the rest,
                                    // wrapping as needed. For example, a 600-wide row loses 40 to
                                    // padding. An action 40 wide plus its 24 left margin takes 64,
                                    // which leaves 496 for the title and help text. The detail
                                    // presenter sits in row 1 and spans both columns. It is hidden
                                    // while Detail is null, so its 10-pixel top margin adds no
                                    // space to rows without detail.
                                    [Grid.ColumnProperty] = 0,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Spacing = 3,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The help block is hidden when Help is null or empty,
                                            // so a row with only a title is one text line tall.
                                            [!TextBlock.TextProperty] = new TemplateBinding(SettingRow.TitleProperty),
                                            FontSize = 14,
                                            FontWeight = FontWeight.SemiBold,
                                            TextWrapping = TextWrapping.Wrap,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimary")
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new TemplateBinding(SettingRow.HelpProperty),
                                            FontSize = 13,
                                            TextWrapping = TextWrapping.Wrap,
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMuted"),
                                            [!Visual.IsVisibleProperty] = new TemplateBinding(SettingRow.HelpProperty) { Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty }
                                        },
                                    }
                                },
                                new ContentPresenter
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Margin = new Avalonia.Thickness(24, 0, 0, 0),
                                    [!ContentPresenter.ContentProperty] = new TemplateBinding(SettingRow.ActionProperty),
                                    VerticalAlignment = VerticalAlignment.Center,
                                },

                                // Wrapped detail area
                                new ContentPresenter
                                {
                                    [Grid.RowProperty] = 1,
                                    [Grid.ColumnProperty] = 0,
                                    [Grid.ColumnSpanProperty] = 2,
                                    Margin = new Avalonia.Thickness(0, 10, 0, 0),
                                    [!ContentPresenter.ContentProperty] = new TemplateBinding(SettingRow.DetailProperty),
                                    [!Visual.IsVisibleProperty] = new TemplateBinding(SettingRow.DetailProperty) { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull }
                                },
                            }
                        }
                    }),
                },
            }
        };
    }

    /// <summary>
    /// All bindings except the command are relative to the item's DataContext, so nothing resolves
    /// until the control is attached with a SettingsNavItem. The command path is the only one that
    /// is partly a plain string, and it relies on a UserControl ancestor existing.
    /// </summary>
    internal static Control CreateNavItem()
    {
        // The item's own DataContext is the SettingsNavItem, so the command is looked up on the
        // DataContext of the nearest UserControl ancestor, which is the screen's view model.
        // Id is passed as the parameter so that one shared command can tell which section
        // to open. IsSection is bound to visibility, not to enabled state, so a header row
        // shows no button rather than a greyed-out one.
        var navButton = new Button
        {
            Classes = { "nav" },
            [!Button.ContentProperty] = new Avalonia.Data.Binding(nameof(SettingsNavItem.Title)),
            [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding(nameof(SettingsNavItem.IsSection)),
            [!Button.CommandProperty] = new Avalonia.Data.Binding("DataContext." + nameof(SettingsViewModel.SelectSectionCommand))
            {
                RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            },
            [!Button.CommandParameterProperty] = new Avalonia.Data.Binding(nameof(SettingsNavItem.Id)),
        };
        // The "on" class is added while IsSelected is true and removed when it is false, so styles
        // for "nav" buttons can mark the current section.
        navButton.BindClass("on", new Avalonia.Data.Binding(nameof(SettingsNavItem.IsSelected)), null);

        // Both the header text and the button sit in the same Panel cell, and the item's flags
        // decide which one is visible. An item with IsHeader false and IsSection false takes up no
        // visible space.
        return new Panel
        {
            Children =
            {
                // Group headers
                new TextBlock
                {
                    // The header and the button both bind Title, so the same text becomes either a
                    // group heading or a button label. If an item had both IsHeader and IsSection
                    // set to true, both controls would show on top of each other in the cell.
                    Classes = { "navgroup" },
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding(nameof(SettingsNavItem.Title)),
                    [!Visual.IsVisibleProperty] = new Avalonia.Data.Binding(nameof(SettingsNavItem.IsHeader)),
                },

                navButton
            }
        };
    }
}
