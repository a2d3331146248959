/*
 * Avalonia user control whose only behaviour is loading its markup-defined layout when
 * constructed.
 */
using Avalonia.Controls;

namespace OBVERA.Plugins.Settings;

public partial class PluginManagerView : UserControl
{
    public PluginManagerView()
    {
        InitializeComponent();
    }
}
