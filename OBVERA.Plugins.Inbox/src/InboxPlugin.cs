/*
 * Describes a plugin entry with fixed text, an icon key, a sort value and the view model type it
 * offers.
 */
using System;
using OBVERA.UserInterface;

namespace OBVERA.Plugins.Inbox;

public class InboxPlugin : IPlugin
{
    public string Label => "Download Repair";
    public string IconKey => "Tray";
    public Type ViewModelType => typeof(InboxViewModel);
    public int Order => 1;
    public string Description => "Repair, check and file new downloads";
}
