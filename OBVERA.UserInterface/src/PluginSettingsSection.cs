/*
 * Pairs a plugin's label, title and description with an untyped view model.
 */
namespace OBVERA.UserInterface
{
    internal sealed record PluginSettingsSection(string PluginLabel, string Title, string Description, object ViewModel);
}
