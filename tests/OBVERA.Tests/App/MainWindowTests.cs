using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.UserInterface;
using RalvoVo;
using RalvoVo.ViewModels.Common;
using RalvoVo.Views;

namespace OBVERA.Tests.App;

// The window's dialog host is named MainHost, like the test windows of the dialog tests; a name
// has to be unique among the open windows, so this runs with no other test beside it.
[CollectionDefinition(nameof(MainWindowTests), DisableParallelization = true)]
public class MainWindowCollection;

[Collection(nameof(MainWindowTests))]
public class MainWindowTests
{
    private sealed class LibraryPage : ViewModelBase;

    private sealed class Plugin : IPlugin
    {
        public string Label => "Library";
        public string IconKey => "List";
        public Type ViewModelType => typeof(LibraryPage);
        public int Order => 0;
    }

    [AvaloniaFact]
    public void MainWindowShowsTheShellWithItsSidebar()
    {
        // The program's services, as App.Initialize builds them, with one plugin loaded.
        var services = new ServiceCollection();
        services.AddCommonServices();
        services.AddSingleton<LibraryPage>();
        services.AddSingleton<IReadOnlyList<IPlugin>>([new Plugin()]);
        using var provider = services.BuildServiceProvider();
        var settings = provider.GetRequiredService<AppSettings>();
        string folder = Core.TestWorkFolder.NewFolder();
        settings.LoadFromFile(Path.Combine(folder, "appSettings.json"), false);
        settings.RsInstalledDir = folder;
        settings.TrayHintShown = true;
        Application.Current!.Resources[typeof(IServiceProvider)] = provider;
        var window = new MainWindow(provider.GetRequiredService<ILoggingService>(), settings);
        try
        {
            window.Show();
            Dispatcher.UIThread.RunJobs();

            var view = Assert.IsType<MainView>(((DialogHostAvalonia.DialogHost)window.Content!).Content);
            var shell = Assert.IsType<MainViewModel>(view.DataContext);
            Assert.NotNull(view.FindControl<TransitioningContentControl>("CurrentTab"));
            Assert.StartsWith("CalbeTor Song Manager 2 - v", window.Title);

            // The first page opens, and its sidebar button and the palette rows reach the shell's
            // commands.
            Assert.IsType<LibraryPage>(shell.CurrentPage);
            var buttons = view.GetVisualDescendants().OfType<Button>().ToList();
            var library = buttons.Single(b => b.Classes.Contains("navitem") && ToolTip.GetTip(b) as string == "Library");
            Assert.Same(shell.NavigateCommand, library.Command);
            Assert.Contains("active", library.Classes);
            shell.OpenPaletteCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            var row = view.GetVisualDescendants().OfType<Button>().First(b => b.CommandParameter is PaletteRow);
            Assert.Same(shell.ExecutePaletteRowCommand, row.Command);
        }
        finally
        {
            window.Close();
            Dispatcher.UIThread.RunJobs();
            Application.Current.Resources.Remove(typeof(IServiceProvider));
        }
    }
}
