using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.UserInterface;

namespace RalvoVo.DebugTools;

/// <summary>
/// The debug page: what the process runs on, which plugins loaded, the settings as saved, and a
/// few maintenance actions.
/// </summary>
internal sealed partial class DebugViewModel : ViewModelBase
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly AppSettings _settings;
    private readonly ILoggingService _logger;
    private readonly IReadOnlyList<IPlugin> _plugins;

    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _workingSetMb = "";
    [ObservableProperty] private string _threadCount = "";
    [ObservableProperty] private string _appSettingsJson = "";

    public DebugViewModel(AppSettings settings, ILoggingService logger, IReadOnlyList<IPlugin> plugins)
    {
        _settings = settings;
        _logger = logger;
        _plugins = plugins;
        RefreshDiagnostics();
    }

    public string AppVersion => Constants.CustomVersion();

    public string DotNetVersion => RuntimeInformation.FrameworkDescription;

    public string LoadedPluginsText => _plugins.Count == 0
        ? "No plugins loaded."
        : string.Join(Environment.NewLine, _plugins.Select(p => $"{p.Label} {p.Version} (order {p.Order})"));

    [RelayCommand]
    private void RefreshDiagnostics()
    {
        WorkingSetMb = $"{Environment.WorkingSet / (1024 * 1024)} MB";
        ThreadCount = $"{ThreadPool.ThreadCount} threads, {ThreadPool.PendingWorkItemCount} queued";
        AppSettingsJson = JsonSerializer.Serialize(_settings, Indented);
    }

    [RelayCommand]
    private void ClearLog()
    {
        _logger.ClearLog();
        StatusMessage = _logger.TruncateLogFile() ? "Log cleared." : "The log view was cleared; the log file couldn't be emptied.";
    }

    [RelayCommand]
    private void ResetSettingsToDefaults()
    {
        _settings.RestoreDefaults();
        _settings.SaveSettingsToFile();
        RefreshDiagnostics();
        StatusMessage = "Settings reset to their defaults.";
    }

    [RelayCommand]
    private void ClearAudioCache()
    {
        StatusMessage = FolderExtensions.DeleteDirectory(Constants.AudioCacheFolder)
            ? "Audio cache cleared."
            : "The audio cache couldn't be cleared.";
    }

    [RelayCommand]
    private void OpenWorkFolder()
    {
        try { ProcessHelper.OpenFolder(Constants.WorkFolder); }
        catch (Exception ex) { StatusMessage = "Couldn't open the work folder: " + ex.Message; }
    }

    [RelayCommand]
    private void ThrowTestException()
    {
        _logger.Log(LogLevel.Warning, "Debug: throwing a test exception.");
        throw new InvalidOperationException("Test exception thrown from the debug page.");
    }
}
