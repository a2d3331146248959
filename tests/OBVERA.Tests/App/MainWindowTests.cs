using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.UserInterface;
using RalvoVo;
using RalvoVo.ViewModels.Common;
using RalvoVo.Views;

namespace OBVERA.Tests.App;

public class MainWindowTests
{
    [AvaloniaFact]
    public void MainWindowShowsTheShellWithItsSidebar()
    {
        // The program's services, as App.Initialize builds them, with no plugin loaded.
        var services = new ServiceCollection();
        services.AddCommonServices();
        services.AddSingleton<IReadOnlyList<IPlugin>>([]);
        using var provider = services.BuildServiceProvider();
        var settings = provider.GetRequiredService<AppSettings>();
        string folder = Core.TestWorkFolder.NewFolder();
        settings.LoadFromFile(Path.Combine(folder, "appSettings.json"), false);
        settings.RsInstalledDir = folder;
        Application.Current!.Resources[typeof(IServiceProvider)] = provider;
        try
        {
            var window = new MainWindow(provider.GetRequiredService<ILoggingService>(), settings);
            window.Show();
            Dispatcher.UIThread.RunJobs();

            var view = Assert.IsType<MainView>(((DialogHostAvalonia.DialogHost)window.Content!).Content);
            var shell = Assert.IsType<MainViewModel>(view.DataContext);
            Assert.NotNull(view.FindControl<TransitioningContentControl>("CurrentTab"));
            Assert.Equal("Modules", shell.SidebarSections.Single().Title);
            Assert.StartsWith("CalbeTor Song Manager 2 - v", window.Title);
        }
        finally
        {
            Application.Current.Resources.Remove(typeof(IServiceProvider));
        }
    }
}
