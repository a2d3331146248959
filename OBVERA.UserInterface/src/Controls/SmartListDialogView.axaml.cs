using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace OBVERA.UserInterface.Controls;

/// <summary>
/// The build dialog: target, where clauses, order, cap, then the match preview.
/// </summary>
public partial class SmartListDialogView : UserControl
{
    public SmartListDialogView()
    {
        // Loads the AXAML layout, whose compiled bindings expect a SmartListDialogViewModel as
        // DataContext.
        InitializeComponent();
    }
}
