using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using OBVERA.UserInterface.ViewModels;

namespace OBVERA.UserInterface.Controls;

/// <summary>The content of the lyrics viewer dialog: the song's lyric lines, one per row with
/// their timestamps, next to the review findings. When the DataContext changes we hook the
/// ViewModel's scroll request so a line can be brought into view, and we detach the ViewModel
/// when the view leaves the visual tree.</summary>
public partial class LyricsViewerDialogView : UserControl
{
    private LyricsViewerDialogViewModel? _vm;

    public LyricsViewerDialogView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(global::System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unhook the previous ViewModel first, so a replaced DataContext does not keep calling
        // into this view.
        if (_vm is not null)
            _vm.ScrollToLineRequested -= ScrollToLine;

        // Any other DataContext type leaves _vm null, so scroll requests and taps are ignored.
        _vm = DataContext as LyricsViewerDialogViewModel;
        if (_vm is not null)
            _vm.ScrollToLineRequested += ScrollToLine;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        // Detaching happens when the view leaves the visual tree, not when the DataContext
        // changes.
        _vm?.Detach();
    }

    private void ScrollToLine(LyricLineRow row) => LinesList.ScrollIntoView(row);

    /// <summary>Tapping a line hands its row to the ViewModel. The event is routed up from the
    /// element that was tapped; its DataContext is the row.</summary>
    private void OnLineTapped(object? sender, TappedEventArgs e)
    {
        // Taps on list padding or non-row elements carry no LyricLineRow and do nothing.
        if ((e.Source as Avalonia.StyledElement)?.DataContext is LyricLineRow row)
            _vm?.ActivateLine(row);
    }
}
