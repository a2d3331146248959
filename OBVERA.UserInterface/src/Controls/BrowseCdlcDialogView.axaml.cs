/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace OBVERA.UserInterface.Controls;

public partial class BrowseCdlcDialogView : UserControl
{
    public BrowseCdlcDialogView()
    {
        // Builds the controls declared in the paired axaml file.
        InitializeComponent();
    }
}
