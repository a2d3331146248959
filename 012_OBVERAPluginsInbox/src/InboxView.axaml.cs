using Avalonia.Controls;

namespace OBVERA.Plugins.Inbox;

public partial class InboxView : UserControl
{
    /// <summary>
    /// Code-behind for the inbox screen; layout comes from the paired markup.
    /// </summary>
    public InboxView()
    {
        // Must run first so named controls from markup exist before use.
        InitializeComponent();
    }
}
