/*
 * Code-behind for an Avalonia user control built from its paired markup.
 */
using Avalonia.Controls;

namespace OBVERA.Plugins.Settings;

public partial class StorageSettingsPanel : UserControl
{
    public StorageSettingsPanel()
    {
        // Without this call, none of the controls declared in markup appear.
        InitializeComponent();
    }
}
