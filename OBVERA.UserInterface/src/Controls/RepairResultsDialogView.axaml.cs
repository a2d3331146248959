using Avalonia.Controls;

namespace OBVERA.UserInterface.Controls;

/// <summary>
/// The results of a repair run: the counts, then one row per song with its step chips.
/// </summary>
public partial class RepairResultsDialogView : UserControl
{
    public RepairResultsDialogView() => InitializeComponent();
}
