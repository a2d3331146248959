using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Plugins;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.Plugins;
using OBVERA.Plugins.Settings;
using OBVERA.Tests.Core;
using OBVERA.UserInterface;

namespace OBVERA.Tests.Settings;

public class PluginsPageTests : IDisposable
{
    private readonly string _root = TestWorkFolder.NewFolder();
    private readonly ILoggingService _logger = new LoggingService(NullLoggerFactory.Instance);
    private readonly (IDialogService Service, Dialogs Answers) _dialogs = Dialogs.Create();
    private string SettingsPath => Path.Combine(_root, "appSettings.json");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private sealed class Page(string label, int order) : IPlugin
    {
        public string Label => label;
        public string IconKey => "";
        public Type ViewModelType => typeof(object);
        public int Order => order;
    }

    private static readonly IPlugin[] BuiltIn =
        [new SettingsPlugin(), new Page("Song Manager", 0), new Page("Duplicates", 1), new Page("Download Repair", 1), new PluginManagerPlugin()];

    private PluginManagerViewModel Plugins(AppSettings settings, IReadOnlyList<IPlugin> plugins,
        PluginInstallerService? installer = null, PluginUpdateService? updates = null) =>
        new(_logger, _dialogs.Service, new WeakReferenceMessenger(), settings, plugins, new Dictionary<string, string>(), installer, updates);

    private AppSettings Load()
    {
        var settings = new AppSettings();
        settings.LoadFromFile(SettingsPath, createIfMissing: false);
        return settings;
    }

    [AvaloniaFact]
    public void PluginSwitchedOffAndMovedStaysSoAfterTheNextLoad()
    {
        var page = Plugins(Load(), BuiltIn);
        // Settings and Plugins have no row of their own.
        Assert.Equal(["Song Manager", "Duplicates", "Download Repair"], page.PluginEntries.Select(e => e.Plugin.Label));
        var duplicates = page.PluginEntries[1];

        duplicates.Enabled = false;
        page.MovePluginDownCommand.Execute(duplicates);

        var next = Load();
        var states = next.PluginStates.ToDictionary(s => s.Label);
        Assert.False(states["Duplicates"].Enabled);
        Assert.Equal(2, states["Duplicates"].DisplayOrder);
        var again = Plugins(next, BuiltIn);
        Assert.Equal(["Song Manager", "Download Repair", "Duplicates"], again.PluginEntries.Select(e => e.Plugin.Label));
        Assert.Equal([true, true, false], again.PluginEntries.Select(e => e.Enabled));
    }

    [AvaloniaFact]
    public async Task UnsignedCataloguePluginIsRefused()
    {
        const string id = "OBVERA.Plugins.Demo";
        string zip = Path.Combine(_root, "demo.zip");
        WriteUnsignedPackage(zip, id);
        var catalog = new PluginCatalog
        {
            Plugins = [new() { Id = id, Name = "Demo", Versions = [new() { Version = "1.0.0", File = zip, Sha256 = await PluginInstallerService.ComputeSha256Async(zip) }] }],
        };
        var http = new HttpClient(new Answer(JsonSerializer.Serialize(catalog))) { BaseAddress = new Uri("https://ignition.test/api/v1/") };
        var api = new IgnitionApiClient(http, () => "token", _logger);
        string pluginsFolder = Path.Combine(_root, "Plugins");
        var installer = new PluginInstallerService(_logger, pluginsFolder, _ => false);
        var settings = Load();
        var updates = new PluginUpdateService(new PluginCatalogService(api), installer, new PluginLoadState(), settings, _logger);
        var page = Plugins(settings, [], installer, updates);

        await page.CheckForPluginUpdatesCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var row = Assert.Single(page.CatalogRows);
        await page.InstallCatalogPluginCommand.ExecuteAsync(row);

        Assert.Equal("Install failed: Not installed: it isn't signed. Only plugins from CalbeTor can be installed.", _dialogs.Answers.Messages.Single());
        Assert.False(Directory.Exists(PluginStore.FolderFor(pluginsFolder, id)));
    }

    /// <summary>A zip holding a small real plugin assembly for the current plugin API, with no signature.</summary>
    private static void WriteUnsignedPackage(string zip, string id)
    {
        string dll = Path.Combine(Path.GetDirectoryName(zip)!, id + ".dll");
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(id) { Version = new Version(1, 0, 0) }, typeof(object).Assembly);
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(ObveraPluginApiAttribute).GetConstructor([typeof(int)])!, [PluginApi.Current]));
        assembly.DefineDynamicModule(id).DefineType(id + ".Plugin", TypeAttributes.Public).CreateType();
        assembly.Save(dll);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        archive.CreateEntryFromFile(dll, id + ".dll");
    }

    /// <summary>Answers the catalog request with the catalog.</summary>
    private sealed class Answer(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith("/obvera/plugins")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
