// Stand-in for the AvaloniaDialogs package: a message with one button that closes the dialog.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AvaloniaDialogs.Views;

/// <summary>Shows <see cref="Message"/> and one button labelled <see cref="ButtonText"/>.</summary>
public class SingleActionDialog : BaseDialog
{
    public static readonly StyledProperty<string?> MessageProperty =
        AvaloniaProperty.Register<SingleActionDialog, string?>(nameof(Message));

    public static readonly StyledProperty<string?> ButtonTextProperty =
        AvaloniaProperty.Register<SingleActionDialog, string?>(nameof(ButtonText));

    public SingleActionDialog()
    {
        var message = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 480 };
        message.Bind(TextBlock.TextProperty, this.GetObservable(MessageProperty));

        var button = new Button { HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80, IsDefault = true };
        button.Bind(ContentProperty, this.GetObservable(ButtonTextProperty));
        button.Click += (_, _) => Close();

        Content = new StackPanel { Spacing = 16, Children = { message, button } };
    }

    public string? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string? ButtonText
    {
        get => GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }
}
