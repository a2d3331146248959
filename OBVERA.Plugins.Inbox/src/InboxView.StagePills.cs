/*
 * Builds the Avalonia templates that show stage pills as a row of rounded labels: a panel template
 * sets the horizontal layout, and a data template draws each StagePill with its colours and name
 * bound from the item.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OBVERA.LocalTools;
using OBVERA.UserInterface;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;

// ReSharper disable UnusedType.Global //Used by PluginLoader
namespace OBVERA.Plugins.Inbox
{
    public partial class InboxView : UserControl
    {
        /// <summary>
        /// The field is static and shared, but each use of the template builds a fresh StackPanel,
        /// so no panel is reused between controls.
        /// </summary>
        private static readonly FuncTemplate<Panel?> StagePillsPanelTemplate = new(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        });

        /// <summary>
        /// The corner radius of 11 is half the height of 22, which gives each pill fully round
        /// ends. The bindings resolve against the pill set as DataContext.
        /// </summary>
        private static readonly FuncDataTemplate<StagePill> StagePillTemplate = new((_, _) => new Border
        {
            Height = 22,
            Padding = new Thickness(8, 0, 8, 0),
            CornerRadius = new CornerRadius(11),
            [!Border.BackgroundProperty] = new Binding(nameof(StagePill.Background)),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(nameof(StagePill.Name)),
                FontSize = 11,
                [!TextBlock.ForegroundProperty] = new Binding(nameof(StagePill.Foreground)),
                VerticalAlignment = VerticalAlignment.Center
            }
        });
    }
}
