using System;
using AvaloniaDialogs.Views;

namespace OBVERA.UserInterface.Controls;

// Prompt shown once a background update has downloaded: its changes, plus
// "Restart Now" and "Later".
public partial class WhatsNewDialogView : BaseDialog<EventArgs>
{
    /// <summary>
    /// Title, Changes and the two commands come from the WhatsNewDialogViewModel set as
    /// DataContext.
    /// </summary>
    public WhatsNewDialogView()
    {
        InitializeComponent();
    }
}
