using System;
using OBVERA.UserInterface;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// The Plugins page. Other pages navigate to it by its label.
/// </summary>
public class PluginManagerPlugin : IPlugin
{
    public string Label => "Plugins";
    public string IconKey => "Puzzle";
    public Type ViewModelType => typeof(PluginManagerViewModel);
    /// <summary>
    /// Sits after the feature pages, just before Settings.
    /// </summary>
    public int Order => 98;
    public string Description => "Switch plugins on or off, order them, and install or update them from the catalog";
}
