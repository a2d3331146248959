using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// The settings view. Holds the item templates for the notification kind
/// rows, the installed plugin rows and the removable path entries.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>A setting row with a pop-up switch and a badge switch per notification kind.</summary>
    internal static readonly FuncDataTemplate<NotificationKindRow> NotificationKindTemplate = new((_, _) =>
    {
        // Keywords let a search match this row by words that do not appear in its title.
        var settingRow = new SettingRow
        {
            Keywords = "pop-up badge toast",
            Action = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    CreateNotificationToggle("Toast", "{0}: pop-up"),
                    CreateNotificationToggle("Badge", "{0}: badge"),
                },
            },
        };
        settingRow.Bind(SettingRow.TitleProperty, new Binding("Title"));
        settingRow.Bind(SettingRow.HelpProperty, new Binding("Help"));
        return settingRow;
    });

    /// <summary>A setting row showing an installed plugin's name and version.</summary>
    internal static readonly FuncDataTemplate<InstalledPluginRow> InstalledPluginTemplate = new((_, _) =>
    {
        var settingRow = new SettingRow();
        settingRow.Bind(SettingRow.TitleProperty, new Binding("Label"));
        settingRow.Bind(SettingRow.HelpProperty, new Binding("Version") { StringFormat = "Version {0}" });
        return settingRow;
    });

    /// <summary>A path entry whose Remove button runs the view model's remove command for scan folders.</summary>
    internal static readonly FuncDataTemplate<string> ScanFolderTemplate =
        new((_, _) => CreateRemovableEntry("RemoveAdditionalDlcDirCommand"));

    /// <summary>A path entry whose Remove button runs the view model's remove command for excluded paths.</summary>
    internal static readonly FuncDataTemplate<string> ExcludedPathTemplate =
        new((_, _) => CreateRemovableEntry("RemoveMonitoredFolderCommand"));

    private static Panel CreateNotificationToggle(string checkedPath, string nameFormat)
    {
        var toggle = new ToggleSwitch { HorizontalAlignment = HorizontalAlignment.Center };
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
        // Screen readers get a distinct name per switch, such as "Sounds: pop-up", since both
        // switches in a row share the same title.
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Title") { StringFormat = nameFormat });
        // A fixed 80-wide panel keeps the pop-up and badge switches lined up in columns across all
        // rows, whatever each title's length.
        return new Panel { Width = 80, Children = { toggle } };
    }

    private static Grid CreateRemovableEntry(string removeCommandPath)
    {
        // Long paths are cut with an ellipsis because the star column only gets what the Remove
        // button leaves over.
        var pathText = new TextBlock
        {
            FontSize = 13,
            FontFamily = new FontFamily("Consolas,monospace"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(pathText, 0);
        pathText.Bind(TextBlock.TextProperty, new Binding("."));
        // A dynamic resource lets the text colour follow theme changes at run time.
        pathText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary"));

        var removeButton = new Button
        {
            Content = "Remove",
            Margin = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(removeButton, 1);
        // The item's own DataContext is the path string, so the command is looked up on the
        // nearest UserControl ancestor's DataContext; without the RelativeSource the binding would
        // search the string for the command.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext." + removeCommandPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // The path string itself goes to the command, so the view model learns which entry to
        // remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding("."));

        // The star column takes the spare width and Auto sizes the button, so the Remove button
        // stays at the right edge.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
            Children = { pathText, removeButton },
        };
    }
}
