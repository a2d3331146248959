using Avalonia.Controls;
using Avalonia.Data;
using OBVERA.Core.Entities;

namespace OBVERA.Plugins.SongManager;
public partial class SongManagerView : UserControl, OBVERA.Core.Interfaces.Ui.IClosableView
{
}
