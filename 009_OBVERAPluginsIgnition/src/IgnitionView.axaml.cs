using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace OBVERA.Plugins.Ignition;

public partial class IgnitionView : UserControl
{
    /// <summary>
    /// Avalonia code-behind; layout comes from IgnitionView.axaml.
    /// </summary>
    public IgnitionView()
    {
        // Must run first, before any control is touched.
        InitializeComponent();
    }
}
