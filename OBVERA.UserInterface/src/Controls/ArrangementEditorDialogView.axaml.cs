/*
 * Avalonia user control code-behind whose constructor only loads the control's XAML-defined
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace OBVERA.UserInterface.Controls;

public partial class ArrangementEditorDialogView : UserControl
{
    public ArrangementEditorDialogView()
    {
        InitializeComponent();
    }
}
