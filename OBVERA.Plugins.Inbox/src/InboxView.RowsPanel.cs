/*
 * Builds a vertical stack panel with default spacing of 10 between its children.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace OBVERA.Plugins.Inbox;

public partial class InboxView : UserControl
{
    private static StackPanel BuildTemplatePanel()
    {
        var panel = new StackPanel();
        // Template priority lets any later local value replace this spacing.
        panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
        return panel;
    }
}
