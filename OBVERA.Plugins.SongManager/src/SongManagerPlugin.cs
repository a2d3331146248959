/*
 * Describes the Song Manager entry for the plugin host with fixed values: label, icon key, view
 * model type, order and description.
 */
using System;
using OBVERA.UserInterface;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// Registers the song library browser.
/// </summary>
public class SongManagerPlugin : IPlugin
{
    public string Label => "Song Manager";
    public string IconKey => "List";
    public Type ViewModelType => typeof(SongManagerViewModel);
    public int Order => 0;
    public string Description => "Browse, search, and manage your song collection";
}
