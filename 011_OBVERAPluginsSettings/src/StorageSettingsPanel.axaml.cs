using Avalonia.Controls;

namespace OBVERA.Plugins.Settings;

public partial class SettingsView : UserControl
{
}
