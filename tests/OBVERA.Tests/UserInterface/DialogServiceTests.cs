using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using DialogHostAvalonia;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Controls;

namespace OBVERA.Tests.UserInterface;

public class DialogServiceTests
{
    [AvaloniaFact]
    public async Task ConfirmAndTextInputReturnWhatTheUserChose()
    {
        // The service looks for the window's "MainHost" dialog host; the headless test app has no
        // desktop lifetime to list the windows, so the service is handed the window.
        var host = TestWindow.Open("MainHost");
        var service = new DialogService { Windows = () => [(Window)TopLevel.GetTopLevel(host)!] };

        var confirm = service.ShowConfirmDialogAsync("Delete the backup?", "Delete", "Keep", destructive: true);
        var confirmDialog = Assert.IsType<ConfirmDialog>(host.DialogContent);
        Assert.Contains("Delete the backup?", TestWindow.Texts(confirmDialog));
        Click(confirmDialog, "Delete");
        Assert.True(await confirm);

        // Enter takes the default button: Yes on a question, the safe answer on a destructive one.
        var yes = service.ShowYesNoDialogAsync("Open the folder?");
        PressEnter(host);
        Assert.True(await yes);
        var destructive = service.ShowConfirmDialogAsync("Delete the backup?", "Delete", "Keep", destructive: true);
        PressEnter(host);
        Assert.False(await destructive);

        var named = service.ShowTextInputDialog("Name the pack", "Pack");
        var input = Assert.IsType<TextInputDialog>(host.DialogContent);
        TestWindow.Settle(input);
        input.GetVisualDescendants().OfType<TextBox>().Single().Text = "Pack 2";
        Click(input, "Ok");
        Assert.Equal("Pack 2", await named);

        var cancelled = service.ShowTextInputDialog("Name the pack", "Pack");
        Click(Assert.IsType<TextInputDialog>(host.DialogContent), "Cancel");
        Assert.Null(await cancelled);
        Assert.False(host.IsOpen);
        TestWindow.Close(host);
    }

    private static void PressEnter(DialogHost host)
    {
        TestWindow.Settle(host);
        ((Window)TopLevel.GetTopLevel(host)!).KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
    }

    private static void Click(Control dialog, string label)
    {
        TestWindow.Settle(dialog);
        dialog.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
