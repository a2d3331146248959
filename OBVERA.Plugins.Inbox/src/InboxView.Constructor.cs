using Avalonia.Controls;

namespace OBVERA.Plugins.Inbox;

public partial class InboxView : UserControl
{
    /// <summary>
    /// The inbox screen; it has no markup, InitializeComponent in InboxView.cs builds the layout.
    /// </summary>
    public InboxView()
    {
        // Must run first so the controls it builds exist before use.
        InitializeComponent();
    }
}
