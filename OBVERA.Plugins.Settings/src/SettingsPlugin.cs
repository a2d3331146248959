using System;
using OBVERA.UserInterface;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// The Settings page. Other pages navigate to it by its label.
/// </summary>
public class SettingsPlugin : IPlugin
{
    public string Label => "Settings";
    public string IconKey => "Gear";
    public Type ViewModelType => typeof(SettingsViewModel);
    /// <summary>
    /// Sits after the feature pages, last in the rail.
    /// </summary>
    public int Order => 99;
    public string Description => "Folders, notifications, account, storage, backups and diagnostics";
}
