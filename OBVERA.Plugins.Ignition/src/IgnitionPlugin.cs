/*
 * Describes the Ignition page to the host UI: its label, icon key, view model type, order and
 * description.
 */
using OBVERA.UserInterface;

namespace OBVERA.Plugins.Ignition;

/// <summary>
/// The Ignition page.
/// </summary>
public class IgnitionPlugin : IPlugin
{
    public string Label => "Ignition";
    public string IconKey => "Flame";
    public Type ViewModelType => typeof(IgnitionViewModel);
    public int Order => 2;

    public string Description => "Updates, saved songs and recommendations from Ignition, matched against your library";
}
