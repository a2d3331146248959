using Avalonia.Collections;
using Avalonia.Controls;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Palette;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace OBVERA.Plugins.SongManager;

internal partial class SongManagerViewModel : ViewModelBase, IExportableGrid, ILeavable, IActivatable,
    IRecipient<SongsChanged>, IRecipient<SongsRescanRequested>, IRecipient<SelectSongsRequested>, IRecipient<SongUserDataChanged>, IPaletteCommandSource
{
    public ProgressAggregatorService ProgressService => _progressService;

    /// <summary>
    /// Hides the update banner until the update count changes from the value stored here;
    /// IsUpdateBannerVisible compares UpdateCount with DismissedUpdateCount.
    /// </summary>
    [RelayCommand]
    private void DismissUpdateBanner()
    {
        DismissedUpdateCount = UpdateCount;
        // IsUpdateBannerVisible is a computed property, so it must be raised by hand after
        // DismissedUpdateCount changes or the view keeps showing the banner.
        OnPropertyChanged(nameof(IsUpdateBannerVisible));
    }
}
