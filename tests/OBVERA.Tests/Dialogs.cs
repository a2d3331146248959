using System.Reflection;
using OBVERA.Core.Interfaces;

namespace OBVERA.Tests;

/// <summary>
/// Answers every dialog: yes to each question, the queued folders to folder pickers, the queued
/// names (or else the offered text) to a name prompt; keeps the messages shown.
/// </summary>
public class Dialogs : DispatchProxy
{
    public Queue<string> Folders { get; } = new();
    public Queue<string> Names { get; } = new();
    public List<string> Messages { get; } = [];

    public static (IDialogService Service, Dialogs Answers) Create()
    {
        var service = Create<IDialogService, Dialogs>();
        return (service, (Dialogs)service);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case nameof(IDialogService.ShowOpenFolderDialogAsync):
                return Task.FromResult(Folders.Dequeue());
            case nameof(IDialogService.ShowTextInputDialog):
                return Task.FromResult(Names.Count > 0 ? Names.Dequeue() : (string?)args![1]);
            case nameof(IDialogService.ShowSimpleDialogAsync):
                Messages.Add((string)args![0]!);
                return Task.CompletedTask;
            default:
                return method.ReturnType == typeof(Task<bool>) ? Task.FromResult(true) : Task.CompletedTask;
        }
    }
}
