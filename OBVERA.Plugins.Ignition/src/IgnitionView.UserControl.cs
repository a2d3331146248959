using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using OBVERA.LocalTools;
using OBVERA.UserInterface;

namespace OBVERA.Plugins.Ignition;

public partial class IgnitionView : UserControl
{
}
