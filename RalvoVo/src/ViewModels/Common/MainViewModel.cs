using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DialogHostAvalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Policy;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using OBVERA.UserInterface.ViewModels;
using RalvoVo.DebugTools;
using RalvoVo.Services;

namespace RalvoVo.ViewModels.Common;

/// <summary>
/// The shell: the sidebar of loaded plugins and the page shown beside it, the command palette,
/// the shortcuts reference, the activity log, notifications and announcements, and the shell's
/// side of the module messages.
/// </summary>
internal sealed partial class MainViewModel : ViewModelBase, IPaletteCommandSource,
    IRecipient<NavigateToPluginRequested>, IRecipient<CheckForUpdatesRequested>,
    IRecipient<StatusMessageRequested>, IRecipient<PluginConfigChanged>
{
    /// <summary>The activity log keeps this many lines, newest first.</summary>
    internal const int LogLimit = 500;

    private readonly IServiceProvider _services;
    private readonly ToastService _toasts;
    private readonly IMessenger _messenger;
    private readonly ILoggingService _logger;
    private readonly VelopackUpdateService? _velopack;
    private readonly StartupService? _startup;
    private readonly SettingsValidator? _validator;
    private bool _shown;
    private List<PaletteRow> _paletteRows = [];

    public MainViewModel(IReadOnlyList<IPlugin> plugins, IServiceProvider services, AppSettings settings,
        NotificationsViewModel notifications, ToastService toasts, IMessenger messenger, ILoggingService logger,
        VelopackUpdateService? velopack = null, StartupService? startup = null, SettingsValidator? validator = null)
    {
        _services = services;
        Settings = settings;
        Notifications = notifications;
        _toasts = toasts;
        _messenger = messenger;
        _logger = logger;
        _velopack = velopack;
        _startup = startup;
        _validator = validator;

        // Plugins in load order (by Order), as the plugin manager last arranged them; one it
        // switched off stays out until it is switched on again.
        var states = settings.PluginStates.ToDictionary(s => s.Label, StringComparer.Ordinal);
        var items = plugins
            .Where(p => !states.TryGetValue(p.Label, out var s) || s.Enabled)
            .OrderBy(p => states.TryGetValue(p.Label, out var s) ? s.DisplayOrder : p.Order)
            .Select(p => new SidebarItem(p));
        SidebarSections.Add(new SidebarSection("Modules", new ObservableCollection<SidebarItem>(items)));

        notifications.RestartUpdateCommand = new RelayCommand(() => _messenger.Send(new RestartRequested()));
        notifications.RetryUpdateCommand = new AsyncRelayCommand(CheckForUpdatesAsync);
        notifications.ChooseRsFolderCommand = new AsyncRelayCommand(ChooseRsFolderAsync);
        notifications.LogInCommand = new RelayCommand(() => NavigateTo("Ignition"));
        notifications.OpenPluginsCommand = new RelayCommand(() => NavigateTo("Plugins"));
        notifications.OpenSettingsCommand = new RelayCommand(() => NavigateTo("Settings"));

        logger.LogReceived += (level, message) => Dispatcher.UIThread.Post(() => AddLogEntry(level, message));
        logger.LogCleared += () => Dispatcher.UIThread.Post(LogEntries.Clear);

        // Settings' "Show" asks for the activity log; the request is cleared so the next one is seen.
        settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(AppSettings.ShowLogWindow) || !settings.ShowLogWindow) return;
            settings.ShowLogWindow = false;
            IsLogOpen = true;
        };

        messenger.Register<NavigateToPluginRequested>(this);
        messenger.Register<CheckForUpdatesRequested>(this);
        messenger.Register<StatusMessageRequested>(this);
        messenger.Register<PluginConfigChanged>(this);
    }

    public AppSettings Settings { get; }

    public NotificationsViewModel Notifications { get; }

    public AnnouncementsViewModel? Announcements => Notifications.Announcements;

    public ObservableCollection<SidebarSection> SidebarSections { get; } = [];

    private IEnumerable<SidebarItem> SidebarItems => SidebarSections.SelectMany(s => s.Items);

    /// <summary>The page view model; the ViewLocator finds its view.</summary>
    [ObservableProperty] private object? _currentPage;

    [ObservableProperty] private bool _isSidebarExpanded = true;

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarExpanded = !IsSidebarExpanded;

    // ── Navigation ────────────────────────────────────────────────────────

    [RelayCommand]
    private Task Navigate(SidebarItem? item) => item?.Plugin is { } plugin
        ? ShowPageAsync(_services.GetRequiredService(plugin.ViewModelType), item)
        : Task.CompletedTask;

    [RelayCommand]
    private Task OpenDebugPage() => ShowPageAsync(_services.GetRequiredService<DebugViewModel>(), null);

    /// <summary>Shows the page of the plugin with this label; nothing happens when none is loaded.</summary>
    private void NavigateTo(string label)
    {
        var item = SidebarItems.FirstOrDefault(i => i.Plugin?.Label == label);
        if (item is null)
        {
            _logger.Log(LogLevel.Information, $"No page named {label} is loaded.");
            return;
        }
        _ = Navigate(item);
    }

    private async Task ShowPageAsync(object page, SidebarItem? item)
    {
        foreach (var i in SidebarItems)
            i.IsActive = ReferenceEquals(i, item);
        if (ReferenceEquals(page, CurrentPage))
            return;

        // The page being left gets to finish first (save its state, stop its work).
        if (CurrentPage is ILeavable leaving)
        {
            try { await leaving.LeaveTab(false); }
            catch (Exception ex) { _logger.Log(LogLevel.Warning, $"Leaving the page failed: {ex.Message}"); }
        }

        CurrentPage = page;

        // Activated once its view is in place.
        if (page is IActivatable activatable)
            Dispatcher.UIThread.Post(async () =>
            {
                try { await activatable.ActivateAsync(); }
                catch (Exception ex) { _logger.Log(LogLevel.Warning, $"Opening the page failed: {ex.Message}"); }
            }, DispatcherPriority.Loaded);
    }

    public void Receive(NavigateToPluginRequested message) =>
        Dispatcher.UIThread.Post(() => NavigateTo(message.Label));

    // ── Start and close ───────────────────────────────────────────────────

    /// <summary>
    /// Called when the main view is shown: toasts pop on that window, and the first time the
    /// first page opens, notifications and announcements start polling and the start-up checks
    /// run.
    /// </summary>
    internal void OnShown(TopLevel topLevel)
    {
        _toasts.Attach(topLevel);
        if (_shown) return;
        _shown = true;

        if (CurrentPage is null && SidebarItems.FirstOrDefault() is { } first)
            _ = Navigate(first);
        Notifications.Start();
        Announcements?.Start();
        _ = StartUpAsync();
    }

    private async Task StartUpAsync()
    {
        if (Settings.FolderMonitoringEnabled) _services.GetRequiredService<FolderMonitorService>().StartMonitoring();
        var folder = Settings.RsInstalledDir;
        if (_startup != null)
            await _startup.RunAsync();
        RescanIfFolderChanged(folder);
        ShowRsFolderProblem();
        if (Settings.EnableAutoUpdate || ReleasePolicy.ForceAutoUpdate)
            await CheckForUpdatesAsync();
    }

    /// <summary>The page shown when the window closes is left as if the plugin were closing.</summary>
    public async Task OnWindowClosingAsync()
    {
        if (CurrentPage is ILeavable leaving)
            await leaving.LeaveTab(true);
    }

    // ── Rocksmith folder ──────────────────────────────────────────────────

    private void ShowRsFolderProblem() => Notifications.SetRsFolderProblem(
        Directory.Exists(Settings.RsInstalledDir) ? null : "Rocksmith 2014 folder not found");

    private async Task ChooseRsFolderAsync()
    {
        var folder = Settings.RsInstalledDir;
        if (_validator != null)
            await _validator.ValidateRsDir();
        RescanIfFolderChanged(folder);
        ShowRsFolderProblem();
    }

    // A folder picked here is new to the pages, as one picked in Settings is, so they rescan.
    private void RescanIfFolderChanged(string before)
    {
        if (Settings.RsInstalledDir != before)
            _messenger.Send(new SongsRescanRequested { Source = "Startup" });
    }

    // ── Updates ───────────────────────────────────────────────────────────

    public void Receive(CheckForUpdatesRequested message) => Dispatcher.UIThread.Post(async () =>
    {
        try { await CheckForUpdatesAsync(); }
        finally { message.Complete(); }
    });

    /// <summary>
    /// Checks the update feed and downloads a newer release, showing the progress in the
    /// notification center; a release that is ready opens What's New. Does nothing where the app
    /// can't update itself.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        if (_velopack?.IsSupported != true) return;
        try
        {
            var update = await _velopack.CheckForUpdateAsync();
            if (update is null) return;

            var version = update.TargetFullRelease.Version.ToString();
            Notifications.SetUpdate(UpdateState.Downloading, version, 0);
            await _velopack.DownloadAsync(update, percent =>
                Dispatcher.UIThread.Post(() => Notifications.SetUpdate(UpdateState.Downloading, version, percent / 100.0)));
            Notifications.SetUpdate(UpdateState.Ready, version, 1);
            ShowWhatsNew(version, update.TargetFullRelease.NotesMarkdown);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $"Update check failed: {ex.Message}");
            Notifications.SetUpdate(UpdateState.Error, "", 0);
        }
    }

    private void ShowWhatsNew(string version, string? notes)
    {
        var dialog = _services.GetRequiredService<WhatsNewDialogViewModel>();
        dialog.Version = version;
        dialog.ReleaseNotes = notes ?? "";
        dialog.IsReady = true;
        dialog.OnRestartNow = () =>
        {
            DialogHost.Close("MainHost");
            _messenger.Send(new RestartRequested());
        };
        dialog.OnLater = () => DialogHost.Close("MainHost");
        _ = DialogHost.Show(dialog, "MainHost");
    }

    // ── Other module messages ─────────────────────────────────────────────

    public void Receive(StatusMessageRequested message) =>
        _toasts.Show(message.Text, null, message.IsError ? NotificationType.Error : NotificationType.Information);

    // The plugin manager has saved the change; the sidebar takes it at the next start.
    public void Receive(PluginConfigChanged message) =>
        _logger.Log(LogLevel.Information, "Plugin settings changed; they apply the next time OBVERA starts.");

    // ── Command palette ───────────────────────────────────────────────────

    [ObservableProperty] private bool _isPaletteOpen;

    [ObservableProperty] private string _paletteText = "";

    public ObservableCollection<PaletteGroup> PaletteGroups { get; } = [];

    /// <summary>What the shown page says the palette acts on (e.g. "3 songs selected").</summary>
    public string? PaletteContextText => (CurrentPage as IPaletteCommandSource)?.PaletteContext;

    [RelayCommand]
    private void OpenPalette()
    {
        IsShortcutsOpen = false;
        PaletteText = "";
        RefreshPalette();
        OnPropertyChanged(nameof(PaletteContextText));
        IsPaletteOpen = true;
    }

    [RelayCommand]
    private void ClosePanels()
    {
        IsPaletteOpen = false;
        IsShortcutsOpen = false;
        IsLogOpen = false;
    }

    partial void OnPaletteTextChanged(string value) => RefreshPalette();

    // The shown page's commands, then the shell's own.
    private IEnumerable<IPaletteCommandSource> PaletteSources()
    {
        if (CurrentPage is IPaletteCommandSource page)
            yield return page;
        yield return this;
    }

    /// <summary>Every source's commands matching all words typed, grouped under their headers.</summary>
    private void RefreshPalette()
    {
        var words = PaletteText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var matches = PaletteSources()
            .SelectMany(s => s.GetPaletteCommands())
            .Where(c => words.All(w => Matches(c, w)))
            .GroupBy(c => c.Group)
            .ToList();

        _paletteRows = [];
        PaletteGroups.Clear();
        foreach (var commands in matches)
        {
            var group = new PaletteGroup(commands.Key);
            foreach (var command in commands)
            {
                var row = new PaletteRow(command, _paletteRows.Count);
                _paletteRows.Add(row);
                group.Rows.Add(row);
            }
            PaletteGroups.Add(group);
        }
        HighlightPaletteRow(0);
    }

    private static bool Matches(PaletteCommand command, string word) =>
        new[] { command.Label, command.Group, command.Hint, command.Keywords }
            .Any(text => text?.Contains(word, StringComparison.OrdinalIgnoreCase) == true);

    private void HighlightPaletteRow(int index)
    {
        foreach (var row in _paletteRows)
            row.IsHighlighted = row.Index == index;
    }

    /// <summary>Moves the highlight up or down the list, wrapping at either end.</summary>
    internal void MovePaletteHighlight(int step)
    {
        if (_paletteRows.Count == 0) return;
        var current = _paletteRows.FindIndex(r => r.IsHighlighted);
        HighlightPaletteRow((current + step + _paletteRows.Count) % _paletteRows.Count);
    }

    /// <summary>
    /// Enter in the palette: runs the highlighted command, or with nothing matching lets the shown
    /// page search for the text.
    /// </summary>
    internal void RunPaletteSelection()
    {
        if (_paletteRows.FirstOrDefault(r => r.IsHighlighted) is { } row)
            ExecutePaletteRow(row);
        else if (CurrentPage is IPaletteCommandSource page && page.TryPaletteSearch(PaletteText))
            IsPaletteOpen = false;
    }

    [RelayCommand]
    private void ExecutePaletteRow(PaletteRow? row)
    {
        if (row is null) return;
        IsPaletteOpen = false;
        var command = row.Command;
        if (command.Command.CanExecute(command.Parameter))
            command.Command.Execute(command.Parameter);
    }

    public IEnumerable<PaletteCommand> GetPaletteCommands()
    {
        foreach (var item in SidebarItems)
            yield return new PaletteCommand("Go to", item.Plugin!.Label, NavigateCommand, item);
        yield return new PaletteCommand("OBVERA", "Keyboard shortcuts", ShowShortcutsCommand, Gesture: "F1");
        yield return new PaletteCommand("OBVERA", "Notifications", ToggleNotificationsCommand, Keywords: "bell announcements reports achievements");
        yield return new PaletteCommand("OBVERA", "Activity log", ToggleLogCommand, Keywords: "messages errors");
        yield return new PaletteCommand("OBVERA", "Collapse or expand the sidebar", ToggleSidebarCommand);
        if (Settings.ConsoleDebugEnabled)
            yield return new PaletteCommand("OBVERA", "Debug console", OpenDebugPageCommand);
    }

    // ── Shortcuts reference ───────────────────────────────────────────────

    [ObservableProperty] private bool _isShortcutsOpen;

    [ObservableProperty] private IReadOnlyList<ShortcutSection> _shortcutSections = [];

    /// <summary>
    /// The shell's keys, then every command of the shown page that has a key, under its palette
    /// header.
    /// </summary>
    [RelayCommand]
    private void ShowShortcuts()
    {
        var sections = new List<ShortcutSection>
        {
            new("General", [
                new("Command palette", "Ctrl+K"),
                new("Keyboard shortcuts", "F1"),
                new("Close the palette or a panel", "Esc"),
            ]),
        };
        if (CurrentPage is IPaletteCommandSource page)
            sections.AddRange(page.GetPaletteCommands()
                .Where(c => !string.IsNullOrEmpty(c.Gesture))
                .GroupBy(c => c.Group)
                .Select(g => new ShortcutSection(g.Key, g.Select(c => new ShortcutEntry(c.Label, c.Gesture!)).ToList())));
        ShortcutSections = sections;
        IsPaletteOpen = false;
        IsShortcutsOpen = true;
    }

    // ── Notifications and the activity log ───────────────────────────────

    [RelayCommand]
    private void ToggleNotifications() => Notifications.IsOpen = !Notifications.IsOpen;

    [ObservableProperty] private bool _isLogOpen;

    public ObservableCollection<LogEntry> LogEntries { get; } = [];

    [RelayCommand]
    private void ToggleLog() => IsLogOpen = !IsLogOpen;

    private void AddLogEntry(LogLevel level, string message)
    {
        LogEntries.Insert(0, new LogEntry { Timestamp = DateTime.Now, Level = level, Message = message });
        if (LogEntries.Count > LogLimit)
            LogEntries.RemoveAt(LogEntries.Count - 1);
    }
}
