/*
 * Code-behind for an audio player control: it takes its view model from an application-wide
 * service provider, then turns progress-bar clicks into percentage seeks and bare key presses into
 * seek commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using OBVERA.UserInterface.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace OBVERA.UserInterface.Controls.AudioPlayer;

public partial class AudioPlayerView : UserControl
{
    public AudioPlayerView()
    {
        // Without that resource, DataContext stays unset and both handlers return early.
        if (Application.Current?.FindResource(typeof(IServiceProvider)) is IServiceProvider serviceProvider)
            DataContext = serviceProvider.GetRequiredService<AudioPlayerViewModel>();
        InitializeComponent();
    }

    private void ProgressBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ProgressBar progressBar || DataContext is not AudioPlayerViewModel viewModel)
            return;

        // A zero-width bar would make the division below yield infinity or NaN.
        if (progressBar.Bounds.Width <= 0)
            return;

        var pos = e.GetPosition(progressBar);
        // A click at x=50 on a 200-wide bar gives 0.25, so Seek(25).
        var clickPercent = Math.Clamp(pos.X / progressBar.Bounds.Width, 0.0, 1.0);
        viewModel.Seek(clickPercent * 100.0);
    }

    private void ProgressBar_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only the bare keys step the track.
        if (e.KeyModifiers != KeyModifiers.None || DataContext is not AudioPlayerViewModel viewModel)
            return;

        // Keys that FromKey gives no command for stay unhandled and pass on.
        if (SeekKeys.FromKey(e.Key) is { } command)
        {
            viewModel.Seek(command);
            e.Handled = true;
        }
    }
}
