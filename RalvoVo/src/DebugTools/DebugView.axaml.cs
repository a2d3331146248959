using Avalonia.Controls;

namespace RalvoVo.DebugTools;
/// <summary>
/// AXAML code-behind for <see cref="DebugView"/>.
/// All behavior lives in <see cref="DebugViewModel"/>.
/// </summary>
public partial class DebugView : UserControl
{
    /// <summary>
    /// Everything except the generated InitializeComponent call belongs in DebugViewModel.
    /// </summary>
    public DebugView()
    {
        // Loads the AXAML tree; no named controls exist until this runs.
        InitializeComponent();
    }
}
