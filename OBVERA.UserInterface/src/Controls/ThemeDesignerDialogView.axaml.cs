/*
 * Avalonia user control code-behind whose constructor only builds its XAML-declared content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace OBVERA.UserInterface.Controls
{
    public partial class ThemeDesignerDialogView : UserControl
    {
        public ThemeDesignerDialogView()
        {
            InitializeComponent();
        }
    }
}
