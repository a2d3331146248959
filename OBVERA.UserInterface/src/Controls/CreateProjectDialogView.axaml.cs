/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace OBVERA.UserInterface.Controls;

public partial class CreateProjectDialogView : UserControl
{
    public CreateProjectDialogView()
    {
        // Builds the child controls declared in the paired markup file.
        this.InitializeComponent();
    }
}
