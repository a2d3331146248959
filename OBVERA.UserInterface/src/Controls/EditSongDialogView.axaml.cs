using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace OBVERA.UserInterface.Controls;

/// <summary>
/// Code-behind for the Edit Song dialog.
/// </summary>
public partial class EditSongDialogView : UserControl
{
    public EditSongDialogView()
    {
        // Loads the XAML layout, whose compiled bindings expect an EditSongDialogViewModel
        // DataContext.
        InitializeComponent(true);
    }
}
