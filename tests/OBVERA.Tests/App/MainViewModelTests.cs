using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using RalvoVo.Services;
using RalvoVo.ViewModels.Common;

namespace OBVERA.Tests.App;

public class MainViewModelTests
{
    private sealed class LibraryPage : ViewModelBase;

    // A page with palette commands of its own.
    private sealed class ToolsPage : ViewModelBase, IPaletteCommandSource
    {
        public string? Ran { get; private set; }

        public IEnumerable<PaletteCommand> GetPaletteCommands() =>
        [
            new("Tools", "Rebuild thumbnails", new RelayCommand<string>(p => Ran = p), Parameter: "all"),
            new("Tools", "Export list", new RelayCommand(() => Ran = "export"), Gesture: "Ctrl+E"),
        ];
    }

    private sealed class Plugin(string label, Type viewModel, int order) : IPlugin
    {
        public string Label => label;
        public string IconKey => "List";
        public Type ViewModelType => viewModel;
        public int Order => order;
    }

    private static MainViewModel Shell(IMessenger messenger)
    {
        var settings = new AppSettings();
        var services = new ServiceCollection()
            .AddSingleton<LibraryPage>()
            .AddSingleton<ToolsPage>()
            .BuildServiceProvider();
        var toasts = new ToastService(settings);
        IPlugin[] plugins = [new Plugin("Library", typeof(LibraryPage), 0), new Plugin("Tools", typeof(ToolsPage), 1)];
        return new MainViewModel(plugins, services, settings,
            new NotificationsViewModel(settings, toasts, null!, null), toasts, messenger,
            new LoggingService(NullLoggerFactory.Instance));
    }

    [AvaloniaFact]
    public void NavigatesToThePluginPageAMessageNames()
    {
        var messenger = new WeakReferenceMessenger();
        var shell = Shell(messenger);

        messenger.Send(new NavigateToPluginRequested("Tools"));
        Dispatcher.UIThread.RunJobs();

        Assert.IsType<ToolsPage>(shell.CurrentPage);
        var items = shell.SidebarSections.Single().Items;
        Assert.Equal(["Library", "Tools"], items.Select(i => i.Plugin!.Label));
        Assert.Equal([false, true], items.Select(i => i.IsActive));
    }

    [AvaloniaFact]
    public void PaletteListsThePageCommandsAndRunsOne()
    {
        var messenger = new WeakReferenceMessenger();
        var shell = Shell(messenger);
        messenger.Send(new NavigateToPluginRequested("Tools"));
        Dispatcher.UIThread.RunJobs();
        var page = (ToolsPage)shell.CurrentPage!;

        shell.OpenPaletteCommand.Execute(null);
        Assert.Equal(["Tools", "Go to", "OBVERA"], shell.PaletteGroups.Select(g => g.Title));

        shell.PaletteText = "thumb";
        var row = shell.PaletteGroups.Single().Rows.Single();
        Assert.Equal("Rebuild thumbnails", row.Command.Label);
        Assert.True(row.IsHighlighted);

        shell.RunPaletteSelection();
        Assert.Equal("all", page.Ran);
        Assert.False(shell.IsPaletteOpen);
    }
}

[Collection("Work folder files")]
public class RsFolderNoticeTests
{
    [AvaloniaFact]
    public async Task AFolderChosenFromTheNoticeBarAsksThePagesToRescan()
    {
        var root = OBVERA.Tests.Core.TestWorkFolder.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "dlc"));
        var (dialogs, answers) = Dialogs.Create();
        answers.Folders.Enqueue(root);
        var messenger = new WeakReferenceMessenger();
        int rescans = 0;
        messenger.Register<SongsRescanRequested>(this, (_, _) => rescans++);
        var settings = new AppSettings();
        var logger = new LoggingService(NullLoggerFactory.Instance);
        var toasts = new ToastService(settings);
        var notifications = new NotificationsViewModel(settings, toasts, null!, null);
        _ = new MainViewModel([], new ServiceCollection().BuildServiceProvider(), settings, notifications, toasts, messenger, logger,
            validator: new OBVERA.LocalTools.SettingsValidator(logger, dialogs, settings));

        await ((IAsyncRelayCommand)notifications.ChooseRsFolderCommand!).ExecuteAsync(null);

        Assert.Equal(root, settings.RsInstalledDir);
        Assert.Equal(1, rescans);
    }
}
