using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.DataGridExport;
using OBVERA.LocalTools.DlcImageOperations;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.Inbox;
using OBVERA.LocalTools.Migration;
using OBVERA.LocalTools.Plugins;
using OBVERA.LocalTools.PsarcTools;
using OBVERA.LocalTools.Storage;
using OBVERA.LocalTools.Tags;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Controls;
using OBVERA.UserInterface.Services;
using OBVERA.UserInterface.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using RalvoVo.DebugTools;
using RalvoVo.Services;
using RalvoVo.ViewModels.Common;
using RalvoVo.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace RalvoVo;

internal static class ServiceCollectionExtensions
{
    public static void AddCommonServices(this IServiceCollection collection)
    {
        // This registers the process-wide default instance, so senders that bypass DI reach the
        // same recipients.
        collection.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
        collection.AddSingleton<ViewLocator>();

        // Core ViewModels
        collection.AddTransient<AppViewModel>();
        collection.AddSingleton<AppSettings>();
        collection.AddSingleton<SettingsValidator>();
        collection.AddSingleton<FileTools>();
        collection.AddSingleton<ZipUtilities>();
        collection.AddSingleton<MainViewModel>();
        collection.AddSingleton<AudioPlayerViewModel>();
        collection.AddSingleton<D3DValidator>();
        collection.AddSingleton<ObveraFolderValidator>();
        collection.AddSingleton<SongTagger>();
        collection.AddSingleton<StartupService>();
        collection.AddSingleton<MigrationService>();
        collection.AddTransient<NoteViewerService>();
        collection.AddSingleton<SharedData>();
        collection.AddSingleton<DebugViewModel>();
        collection.AddTransient<DebugView>();

        // Local Tools
        collection.AddSingleton<PsarcExplorer>();
        collection.AddSingleton<LyricsService>();
        collection.AddSingleton<DataGridExport>();
        collection.AddSingleton<FileScanner>();
        collection.AddSingleton<DataGridTools>();
        collection.AddSingleton<ILoggingService, LoggingService>();
        collection.AddTransient<IDialogService, DialogService>();
        collection.AddSingleton<FileArchivingService>();
        collection.AddSingleton<ProgressAggregatorService>();
        collection.AddSingleton<StatusBarService>();
        collection.AddSingleton<DuplicateDetectionService>();

        // DataGridExport strategies
        collection.AddSingleton<DataGridExportStrategyFactory>();
        collection.AddSingleton<CsvDataGridExporter>();
        collection.AddSingleton<BbCodeDataGridExport>();
        collection.AddSingleton<XmlDataGridExport>();
        collection.AddSingleton<HtmlDataGridExport>();
        collection.AddSingleton<JsonDataGridExport>();
        collection.AddSingleton<IgnitionObveraExport>();

        // Secondary ViewModels
        collection.AddTransient<ScrollSpeedDialogViewModel>();
        collection.AddTransient<WhatsNewDialogViewModel>();
        collection.AddTransient<EditSongDialogViewModel>();
        collection.AddTransient<ArrangementEditorDialogViewModel>();
        collection.AddTransient<LyricsViewerDialogViewModel>();
        collection.AddTransient<ThemeDesignerDialogViewModel>();
        collection.AddTransient<CreateProjectDialogViewModel>();
        collection.AddTransient<BrowseCdlcDialogViewModel>();
        collection.AddTransient<TuningIssuePreviewDialogViewModel>();
        collection.AddTransient<TableOptionsDialogViewModel>();
        collection.AddTransient<RepairResultsDialogViewModel>();
        collection.AddTransient<TagEditorDialogViewModel>();
        collection.AddTransient<SmartListDialogViewModel>();
        collection.AddSingleton<SongDetailPanelViewModel>();

        // Song ignition service — shared by the context menu, song detail panel and
        // ignition panel so single-song ignition works outside the Ignition tab too.
        collection.AddSingleton<ISongIgnitionActions, SongIgnitionActions>();

        collection.AddSingleton<VgmstreamConverter>();
        collection.AddSingleton<WemRewrap>();
        collection.AddSingleton<MusicExtractor>();
        collection.AddSingleton<WaveformService>();
        collection.AddSingleton<AudioSyncCheck>();
        collection.AddSingleton<AudioFacade>();
        collection.AddSingleton<ProfileService>();
        collection.AddSingleton<ProfileSongListWriter>();

        // Ignition services
        collection.AddSingleton<IgnitionTokenStorage>();
        collection.AddSingleton<IgnitionAuthService>();
        collection.AddSingleton<IgnitionUserService>();
        // Its constructor takes delegates, so DI builds it through this factory.
        collection.AddSingleton(sp => new AnnouncementsViewModel(
            sp.GetRequiredService<IgnitionApiClient>().GetAnnouncementsAsync,
            () => sp.GetRequiredService<IgnitionUserService>().IsLoggedIn,
            sp.GetRequiredService<AppSettings>(),
            sp.GetService<ILoggingService>(),
            sp.GetRequiredService<IgnitionUserService>()));
        collection.AddSingleton<ToastService>();
        collection.AddSingleton<NotificationsViewModel>();

        // The handler must be registered as transient, because the client factory creates a new
        // handler for each pipeline it builds.
        collection.AddTransient<RateLimitingHandler>();
        collection.AddHttpClient("Ignition", client =>
        {
            // With BaseAddress ending in "/", relative request paths are appended after "v1/" and
            // do not replace it.
            client.BaseAddress = new Uri(IgnitionSite.At("https://ignition4.example/api/v1/"));
            // Set to unlimited since we are using the loading animator

            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            var version = Constants.CustomVersion();
            // An empty version gives a UserAgent of just "OBVERA2" with no version part.
            client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("OBVERA2", string.IsNullOrEmpty(version) ? null : version));
        })
        .AddHttpMessageHandler<RateLimitingHandler>()
        .AddHttpMessageHandler(() => new AttemptTimeoutHandler(TimeSpan.FromSeconds(30)));

        collection.AddSingleton(sp =>
        {
            var http = sp.GetRequiredService<IHttpClientFactory>().CreateClient("Ignition");
            var tokenStorage = sp.GetRequiredService<IgnitionTokenStorage>();
            var logger = sp.GetRequiredService<ILoggingService>();
            // The token getter is passed as a delegate, so each call reads the current token and
            // not one captured at startup.
            return new IgnitionApiClient(http, tokenStorage.GetToken, logger);
        });

        collection.AddSingleton<IgnitionCollectionComparer>();
        collection.AddSingleton<CatalogSyncService>();
        collection.AddSingleton<IgnitionLibraryService>();

        // Audio
        collection.AddSingleton<AudioNormalizerService>();
        collection.AddSingleton<AppIdFixService>();
        collection.AddSingleton<ArrangementFixService>();
        collection.AddSingleton<TuningFixService>();

        collection.AddSingleton<BuildBasedRepair>();
        collection.AddSingleton<RepairTools>();

        // Scroll speed backup (v1.5)
        collection.AddSingleton<ScrollSpeedBackupService>();
        collection.AddSingleton<FolderMonitorService>();

        // Inbox (v1.5) — repair engine, PSARC song reader and Downloads-root reader.
        collection.AddSingleton<IInboxRepairer, InboxRepairer>();
        collection.AddSingleton<IInboxSongReader, PsarcInboxSongReader>();
        // Downloads-root source: runs its work on the UI thread via Dispatch.
        collection.AddSingleton<DownloadsInboxService>(sp =>
        {
            var svc = ActivatorUtilities.CreateInstance<DownloadsInboxService>(sp);
            // Dispatch is set after construction, so the constructor itself cannot rely on it.
            svc.Dispatch = action => Dispatcher.UIThread.Post(action);
            return svc;
        });

        // Storage layer (v1.5)
        collection.AddSingleton<StorageService>();
        collection.AddSingleton<DiagnosticBundleService>();

        // Velopack auto-update (v1.5)
        collection.AddSingleton<VelopackUpdateService>();

        // Song tagging (v1.5)
        collection.AddSingleton<TagService>();
        // The second constructor argument is passed as null.
        collection.AddSingleton(sp => new SongUserDataStore(
            sp.GetRequiredService<ILoggingService>(), null));

        // Plugin services — installation, catalog and per-plugin updates.
        collection.AddSingleton<PluginInstallerService>();
        collection.AddSingleton<PluginCatalogService>();
        collection.AddSingleton<PluginUpdateService>();

        // Dialog Views (registered as transient so each ShowDialog creates a fresh View)
        collection.AddTransient<ScrollSpeedDialogView>();
        collection.AddTransient<WhatsNewDialogView>();
        collection.AddTransient<EditSongDialogView>();
        collection.AddTransient<ArrangementEditorDialogView>();
        collection.AddTransient<LyricsViewerDialogView>();
        collection.AddTransient<ThemeDesignerDialogView>();
        collection.AddTransient<CreateProjectDialogView>();
        collection.AddTransient<BrowseCdlcDialogView>();
        collection.AddTransient<TuningIssuePreviewDialogView>();
        collection.AddTransient<TableOptionsDialogView>();
        collection.AddTransient<RepairResultsDialogView>();
        collection.AddTransient<TagEditorDialogView>();
        collection.AddTransient<SmartListDialogView>();

        // Logging to the console.
        collection.AddLogging(builder =>
        {
            builder.AddConsole();
        });
    }

    /// <summary>
    /// Loads plugin assemblies and registers their IPlugin implementations as singletons,
    /// together with their view-models, views and the view-models of their optional <see cref="IPluginSettings"/>.
    /// </summary>
    public static void LoadPluginDependencies(this IServiceCollection services)
    {
        // The match is a case-insensitive substring search on the file name, so any dll in the
        // base folder whose name contains the text is treated as a plugin.
        bool IsPluginDll(string dll) => Path.GetFileName(dll).Contains("OBVERA.Plugins", StringComparison.OrdinalIgnoreCase);

        // Stage any prepared plugin updates and clear leftover staging before scanning.
        PluginStore.PrepareAtStartup(Constants.PluginsFolder, PluginLoadReport.Add);

        // Record which plugins this install provides and which drop-ins were refused.
        var loadState = new PluginLoadState();
        services.AddSingleton(loadState);

        // Built-in plugins first, then drop-in plugins that pass the trust checks. Both are loaded
        // the same way; trust gates only the drop-ins.
        var pluginDlls = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
            .Where(IsPluginDll)
            .ToList();

        // Only the file name without its extension is stored, which is the form the rename check
        // below compares against.
        foreach (var dll in pluginDlls)
        {
            loadState.BuiltIn.Add(Path.GetFileNameWithoutExtension(dll));
        }

        var dropIns = new List<string>();
        var blocks = PluginBlocklist.Load(PluginBlocklist.PathFor(Constants.PluginsFolder));
        var installed = PluginStore.Scan(Constants.PluginsFolder);
        // The plugin folder is scanned after the built-ins are recorded, so the rename check below
        // can see them.
        foreach (var plugin in installed)
        {
            // RSMods2 was renamed RSMods; skip the old plugin when the new one is present.
            if (string.Equals(plugin.Id, "OBVERA.Plugins.RSMods2", StringComparison.OrdinalIgnoreCase)
                && (loadState.BuiltIn.Contains("OBVERA.Plugins.RSMods")
                    || installed.Any(p => string.Equals(p.Id, "OBVERA.Plugins.RSMods", StringComparison.OrdinalIgnoreCase))))
            {
                PluginLoadReport.Add(
                    "Plugin OBVERA.Plugins.RSMods2 not loaded: it was renamed RSMods, which is installed.");
                continue;
            }

            // A refused plugin is not loaded, but it is kept in loadState.Refused so it can still
            // be listed.
            var trust = PluginTrust.Check(plugin, blocks, PluginTrust.RequireSignature, null);
            if (trust.Allowed)
            {
                dropIns.Add(plugin.EntryDll);
            }
            else
            {
                loadState.Refused.Add(plugin);
                PluginLoadReport.Add($"Plugin {plugin.Id} {trust.Version} not loaded: {trust.Reason}.");
            }
        }

        // Built-in dlls come first in this sequence. When a drop-in has the same assembly name or
        // the same Label, the built-in copy wins and the drop-in is reported and skipped.
        var allDlls = pluginDlls.Concat(dropIns);

        var plugins = new List<IPlugin>();
        // Label -> dll that registered it. Label is the UI key and single-select group, so a
        // duplicate would add a second menu entry and VM nothing can tell apart.
        var labels = new Dictionary<string, string>();
        // Assembly name -> dll it loaded from. A second copy of the same assembly is skipped.
        var loadedAssemblies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dll in allDlls)
        {
            // Name the assembly before loading it, so a failure can say which plugin to look at.
            string assemblyName;
            try
            {
                // GetAssemblyName reads only the metadata and does not load the assembly. When the
                // metadata has no name, the file name is used instead.
                assemblyName = System.Reflection.AssemblyName.GetAssemblyName(dll).Name ?? Path.GetFileNameWithoutExtension(dll);
            }
            catch (Exception ex)
            {
                PluginLoadReport.Add($"Plugin {Path.GetFileName(dll)}: not a readable assembly, skipping. {ex.GetType().Name}: {ex.Message}");
                continue;
            }

            if (loadedAssemblies.TryGetValue(assemblyName, out var firstDll))
            {
                PluginLoadReport.Add(
                    $"Plugin assembly {assemblyName} is already loaded from {firstDll}; skipping the copy in {dll}.");
                continue;
            }
            // Record the name before loading, so any later dll with the same assembly name is
            // skipped even if this one then fails to load.
            loadedAssemblies[assemblyName] = dll;

            Type[] pluginTypes;
            try
            {
                pluginTypes = Assembly.LoadFrom(dll).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // LoaderExceptions can hold null entries, so those are filtered out before joining
                // the messages.
                var details = string.Join("; ", ex.LoaderExceptions.Where(e => e != null)!.Select(e => e.Message));
                PluginLoadReport.Add($"Plugin {Path.GetFileName(dll)}: partial type load, skipping. {details}");
                continue;
            }
            catch (Exception ex)
            {
                PluginLoadReport.Add($"Plugin {Path.GetFileName(dll)}: failed to load, skipping. {ex.GetType().Name}: {ex.Message}");
                continue;
            }

            foreach (var iPlugin in pluginTypes.Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                IPlugin plugin;
                try
                {
                    // This needs a public parameterless constructor. A type without one throws and
                    // is skipped like a throwing constructor.
                    plugin = Activator.CreateInstance(iPlugin) as IPlugin;
                }
                catch (Exception ex)
                {
                    // Skip this plugin type and keep scanning the others.
                    PluginLoadReport.Add($"Plugin {iPlugin.FullName} in {Path.GetFileName(dll)}: constructor threw, skipping. {ex.GetType().Name}: {ex.Message}");
                    continue;
                }

                // The "as" cast can give null, so such a type is skipped without a report.
                if (plugin is null)
                    continue;

                // The first dll to register a Label keeps it. A later type with the same Label is
                // reported and dropped before any service is registered for it.
                if (labels.TryGetValue(plugin.Label, out var firstLabelId))
                {
                    PluginLoadReport.Add(
                        $"Plugin '{plugin.Label}' is already loaded from {firstLabelId}; ignoring the copy in {dll}.");
                    continue;
                }

                plugins.Add(plugin);
                labels[plugin.Label] = dll;
                // Register the existing instance under its concrete type, so resolving it returns
                // the object built here and not a second one.
                services.AddSingleton(iPlugin, plugin);
                services.AddSingleton(plugin.ViewModelType);

                if (plugin is IPluginSettings settings && settings.SettingsViewModelType is { } settingsType)
                {
                    // TryAdd leaves any existing registration for this type in place. Without it,
                    // two plugins that share a settings view-model type would add it twice.
                    services.TryAddSingleton(settingsType);
                }
            }

            // Only UserControls whose name ends in "View" are registered. Each one is transient,
            // so every resolve gives a fresh view.
            foreach (var pluginView in pluginTypes.Where(t =>
                typeof(UserControl).IsAssignableFrom(t) && t.Name.EndsWith("View")))
            {
                services.AddTransient(pluginView);
            }
        }

        // OrderBy is a stable sort, so plugins with the same Order keep their load order, with
        // built-ins first.
        var ordered = plugins.OrderBy(p => p.Order).ToList();
        services.AddSingleton<IReadOnlyList<IPlugin>>(ordered);

        // Every IPluginSettings host becomes a section of the application Settings dialog.
        // DI owns the lifetime of these view-models, exactly as it does for the main plugin view-model.
        services.AddSingleton<IReadOnlyList<PluginSettingsSection>>(sp =>
            PluginSettingsSections(ordered, sp));
        // Exposes the Label map so consumers can tell which dll supplied each plugin.
        services.AddSingleton<IReadOnlyDictionary<string, string>>(labels);
    }

    private static List<PluginSettingsSection> PluginSettingsSections(
        IEnumerable<IPlugin> plugins, IServiceProvider sp)
    {
        var sections = new List<PluginSettingsSection>();

        foreach (var plugin in plugins)
        {
            if (plugin is not IPluginSettings settings)
                continue;

            // A settings view-model that fails to resolve or construct removes only that section.
            // Sections are built lazily, the first time the list is resolved.
            try
            {
                // settings.SettingsViewModelType is not checked for null here. A null type would
                // throw and land in the catch below, so the section is only logged.
                var viewModel = sp.GetRequiredService(settings.SettingsViewModelType);
                sections.Add(new PluginSettingsSection(plugin.Label, settings.SettingsTitle, settings.SettingsDescription, viewModel));
            }
            catch (Exception ex)
            {
                // Take this section, not the whole dialog: every other plugin’s settings and the
                // application’s own tabs should still work.
                sp.GetService<ILoggingService>()?.Log(LogLevel.Warning,
                    $"Plugin {plugin.Label}: its Settings section couldn't be created. {ex.GetType().Name}: {ex.Message}");
            }
        }

        return sections;
    }
}
