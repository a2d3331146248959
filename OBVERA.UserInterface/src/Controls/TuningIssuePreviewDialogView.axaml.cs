/*
 * Avalonia user control code-behind; the constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace OBVERA.UserInterface.Controls;

public partial class TuningIssuePreviewDialogView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the markup tree when the control is constructed.
    /// </summary>
    public TuningIssuePreviewDialogView() => InitializeComponent();
}
