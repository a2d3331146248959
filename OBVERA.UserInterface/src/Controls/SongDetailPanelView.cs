/*
 * Turns taps, seek-bar presses and waveform seek events on the song detail panel into actions on
 * the panel's view model and its audio player. Each handler does nothing when the data context is
 * not the expected view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.UserInterface.Controls;

public partial class SongDetailPanelView : UserControl
{
    private void OnArrangementCardTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control { DataContext: ArrangementCard card })
            return;

        // Don't toggle/navigate when the user is dragging-selecting the text inside the card.
        if (e.Source is SelectableTextBlock)
            return;

        // Vocal cards open lyrics instead of expanding, and only when the view model's command
        // allows it right now.
        if (card.IsVocals)
        {
            if (DataContext is SongDetailPanelViewModel { ViewLyricsCommand: { } viewLyrics } && viewLyrics.CanExecute(null))
                viewLyrics.Execute(null);
        }
        else if (card.CanExpand)
        {
            card.IsExpanded = !card.IsExpanded;
        }
    }

    private void SeekBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A zero-width bar would make the division below yield infinity or NaN.
        if (sender is not ProgressBar bar || bar.Bounds.Width <= 0)
            return;

        if (DataContext is not SongDetailPanelViewModel { AudioPlayer: { } player })
            return;

        double x = e.GetPosition(bar).X;
        // Clicking at x=150 on a 300-wide bar gives 0.5, so Seek(50.0); clamping covers presses
        // reported just outside the bounds.
        double percent = Math.Clamp(x / bar.Bounds.Width, 0.0, 1.0);
        player.Seek(percent * 100.0);
    }

    private void Waveform_SeekRequested(object? sender, double percent)
    {
        if (DataContext is not SongDetailPanelViewModel vm)
            return;

        vm.AudioPlayer?.Seek(percent);
    }

    private void Waveform_KeyboardSeekRequested(object? sender, SeekCommand command)
    {
        if (DataContext is not SongDetailPanelViewModel vm)
            return;

        vm.AudioPlayer?.Seek(command);
    }
}
