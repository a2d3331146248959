/*
 * Avalonia user control whose visual tree is loaded from its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace OBVERA.UserInterface.Controls;

public partial class TableOptionsDialogView : UserControl {

    public TableOptionsDialogView() {
        // Builds that tree; named controls cannot be used before this call.
        InitializeComponent();
    }
}
