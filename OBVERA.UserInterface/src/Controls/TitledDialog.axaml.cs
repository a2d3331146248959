/*
 * Shows a dialog with a title, a message and one button, whose text comes from three Avalonia
 * styled properties. The constructor makes the dialog its own data context, and the button handler
 * ends the dialog with an empty result.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaDialogs.Views;

namespace OBVERA.UserInterface.Controls;

public partial class TitledDialog : BaseDialog<EventArgs> 
{
    /// <summary>
    /// Registering these as styled properties lets bindings and styles set and observe the values.
    /// </summary>
    public static readonly StyledProperty<string> TitleProperty = 
        AvaloniaProperty.Register<TitledDialog, string>(nameof(Title));
    
    public static readonly StyledProperty<string> MessageProperty = 
        AvaloniaProperty.Register<TitledDialog, string>(nameof(Message));
    
    public static readonly StyledProperty<string> ButtonTextProperty = 
        AvaloniaProperty.Register<TitledDialog, string>(nameof(ButtonText));

    public string Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message 
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
    
    public string ButtonText 
    {
        get => GetValue(ButtonTextProperty);
        set => SetValue(ButtonTextProperty, value);
    }
    
    public TitledDialog()
    {
        InitializeComponent();
        // Bindings in the loaded layout resolve against these properties on the dialog itself.
        DataContext = this;
    }
    
    public void ButtonClicked(object? sender, RoutedEventArgs e)
    {
        // The base dialog takes an EventArgs result, so the empty instance only signals that the
        // dialog closed.
        Close(EventArgs.Empty);
    }
}
