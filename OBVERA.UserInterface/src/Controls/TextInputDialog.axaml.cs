/*
 * A dialog that binds its own Title and Text properties to its view and closes with the entered
 * text on OK, or with no value on Cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

using AvaloniaDialogs.Views;

namespace OBVERA.UserInterface.Controls;

public partial class TextInputDialog : BaseDialog<string>
{
    public static readonly StyledProperty<string> TitleProperty = AvaloniaProperty.Register<TextInputDialog, string>(nameof(Title));
    public string Title
    {
        set { SetValue(TitleProperty, value); }
        get { return GetValue(TitleProperty); }
    }

    public static readonly StyledProperty<string> TextProperty = AvaloniaProperty.Register<TextInputDialog, string>(nameof(Text));
    public string Text
    {
        set { SetValue(TextProperty, value); }
        get { return GetValue(TextProperty); }
    }

    public TextInputDialog()
    {
        InitializeComponent();
        // Bindings in this control resolve against its own properties, such as Title and Text.
        DataContext = this;
    }

    public void OkClicked(object sender, RoutedEventArgs e)
    {
        // A null Text becomes an empty string, so OK never closes with null.
        Close(Text ?? string.Empty);
    }

    public void CancelClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
