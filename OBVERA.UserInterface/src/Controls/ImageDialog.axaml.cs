using System;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using AvaloniaDialogs.Views;

namespace OBVERA.UserInterface.Controls;

/// <summary>
/// An image with an optional caption and one button that closes the dialog.
/// </summary>
public partial class ImageDialog : BaseDialog<EventArgs>
{
    public static readonly StyledProperty<string> MessageProperty =
        AvaloniaProperty.Register<ImageDialog, string>(nameof(Message));

    public static readonly StyledProperty<Bitmap?> ImageProperty =
        AvaloniaProperty.Register<ImageDialog, Bitmap?>(nameof(Image));

    public static readonly StyledProperty<string> ButtonTextProperty =
        AvaloniaProperty.Register<ImageDialog, string>(nameof(ButtonText));

    public string Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>The image shown; the caller owns it and disposes it after the dialog ends.</summary>
    public Bitmap? Image
    {
        get => GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }

    public string ButtonText
    {
        get => GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }

    public ImageDialog()
    {
        InitializeComponent();
        // The markup binds to this dialog's own properties.
        DataContext = this;
    }

    public void ButtonClicked(object? sender, RoutedEventArgs e) => Close(EventArgs.Empty);
}
