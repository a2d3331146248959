using System.Reflection;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Tags;
using OBVERA.Plugins.SongManager;
using OBVERA.Tests.Core;
using RalvoVo;

namespace OBVERA.Tests.SongManager;

/// <summary>
/// The Song Manager page with the services it is built from, registered the way the program
/// registers them, over a folder of its own: the game folder holding "dlc", and the saved library.
/// </summary>
internal sealed class SongManagerHost : IDisposable
{
    public string Root { get; }
    public string SongsInfoPath { get; }
    public AppSettings Settings { get; } = new();
    public SharedData SharedData { get; }
    private readonly ServiceProvider _services;
    private Window? _window;

    /// <param name="root">The folder to reuse, as a second start of the program does; a new one when null.</param>
    /// <param name="songs">Songs already in the library when the page opens.</param>
    /// <param name="gameFolderSet">Whether the settings name the game folder yet.</param>
    /// <param name="services">Registrations that replace the program's own (a test's dialogs or messenger).</param>
    public SongManagerHost(string? root = null, IEnumerable<Song>? songs = null, bool gameFolderSet = true,
        Action<IServiceCollection>? services = null)
    {
        Root = root ?? TestWorkFolder.NewFolder();
        Directory.CreateDirectory(Path.Combine(Root, "dlc"));
        SongsInfoPath = Path.Combine(Root, "songsInfo.json");
        SharedData = new SharedData { SongsInfoPath = SongsInfoPath };
        if (songs is not null) SharedData.ReplaceCollection(songs);
        if (gameFolderSet) Settings.RsInstalledDir = Root;

        // The program's own registration, with this host's settings, library, messenger and user-data file.
        var collection = new ServiceCollection();
        collection.AddCommonServices();
        collection.AddSingleton(Settings);
        collection.AddSingleton(SharedData);
        collection.AddSingleton<IMessenger>(new WeakReferenceMessenger());
        collection.AddSingleton(sp => new SongUserDataStore(sp.GetRequiredService<ILoggingService>(), Path.Combine(Root, "userdata.json")));
        collection.AddSingleton<SongManagerViewModel>();
        collection.AddTransient<SongManagerView>();
        services?.Invoke(collection);
        _services = collection.BuildServiceProvider();
    }

    /// <summary>The services the page is built from.</summary>
    public IServiceProvider Services => _services;

    /// <summary>The page's view model, built the first time it is asked for, as opening the page does.</summary>
    public SongManagerViewModel ViewModel => _services.GetRequiredService<SongManagerViewModel>();

    /// <summary>The page shown in a window, bound to its view model, its grid built with the grid theme.</summary>
    public SongManagerView ShowView()
    {
        var view = _services.GetRequiredService<SongManagerView>();
        view.DataContext = ViewModel;
        var gridTheme = new StyleInclude(new Uri("avares://OBVERA.Tests")) { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") };
        _window = new Window { Styles = { gridTheme }, Content = view, Width = 1400, Height = 800 };
        _window.Show();
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    /// <summary>Closes the page's window, so its dialog host leaves the tree.</summary>
    public void Dispose() => _window?.Close();

    /// <summary>A song of the library, as the scan records it.</summary>
    public static Song NewSong(string title, int year, short[]? tuning = null, string enabled = "Yes") => new()
    {
        FilePath = Path.Combine(Path.GetTempPath(), title.ToLowerInvariant() + "_p.psarc"),
        FileName = title.ToLowerInvariant() + "_p.psarc",
        DlcKey = title,
        Title = new(title, title),
        ArtistName = new("Artist " + title, "Artist " + title),
        AlbumName = new("Album", "Album"),
        Year = year,
        Enabled = enabled,
        Arrangements = [new Arrangement { ArrangementName = "Lead", Tuning = "E Standard", TuningOffsets = tuning ?? new short[6] }],
    };

    /// <summary>
    /// True once the page's scan has ended, its save and reload included. The scanning overlay goes
    /// before that reload replaces the rows, so a test acting in between loses its highlighted row.
    /// </summary>
    public static bool ScanEnded(SongManagerViewModel vm) => !((ScanGate)typeof(SongManagerViewModel)
        .GetField("_scanGate", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(vm)!).IsRunning;

    /// <summary>Lets posted work run until <paramref name="done"/> holds, for at most 30 seconds.</summary>
    public static async Task WaitUntil(Func<bool> done)
    {
        for (int i = 0; i < 1500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done(), "Timed out waiting for the Song Manager.");
    }
}
