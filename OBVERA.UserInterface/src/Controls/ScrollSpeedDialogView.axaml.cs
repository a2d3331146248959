/*
 * Code-behind for a dialog view; its constructor loads the markup-defined controls.
 */
using Avalonia.Controls;
using AvaloniaDialogs.Views;

namespace OBVERA.UserInterface.Controls;

public partial class ScrollSpeedDialogView : BaseDialog<EventArgs>
{
    public ScrollSpeedDialogView()
        => InitializeComponent();
}
