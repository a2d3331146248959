using Avalonia.Controls;

namespace OBVERA.UserInterface.Controls;

/// <summary>
/// The tag editor: the user tags with a tick per tag for the chosen songs, a box for a new tag,
/// then Save or Cancel.
/// </summary>
public partial class TagEditorDialogView : UserControl
{
    public TagEditorDialogView() => InitializeComponent();
}
