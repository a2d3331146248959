/*
 * Hosts a startup gate view model in a window. The view model's Completed and Declined events
 * close the window, and closing it without completion raises Abandoned. A clipboard copier is
 * supplied only when the view model has none. The agreement scroller marks the agreement read once
 * it reaches the bottom or its content is too short to scroll.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using RalvoVo.ViewModels.Common;

namespace RalvoVo.Views;

public partial class StartupGateWindow : Window
{
    public StartupGateWindow()
    {
        InitializeComponent();
    }

    private bool _satisfied;
    public event Action? Abandoned;

    internal StartupGateWindow(StartupGateViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CopyToClipboard ??= async (string text) =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null) await clipboard.SetTextAsync(text);
        };

        // Starting from IsFinished means a view model that finished before the window opened is
        // not reported as abandoned on close.
        _satisfied = viewModel.IsFinished;
        // The flag is set before Close so the Closed handler sees completion and skips Abandoned.
        viewModel.Completed += () => { _satisfied = true; Close(); };
        viewModel.Declined += () => Close();
        Closed += (_, _) =>
        {
            if (!_satisfied) Abandoned?.Invoke();
        };
    }

    public bool Satisfied => _satisfied;

    /// <summary>
    /// Only Down, Up, Home and End are consumed; Left, Right and every other key stay unhandled.
    /// </summary>
    private void AgreementScroll_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || sender is not ScrollViewer scroll) return;
        switch (e.Key)
        {
            case Key.Down:
                scroll.LineDown();
                e.Handled = true;
                break;
            case Key.Up:
                scroll.LineUp();
                e.Handled = true;
                break;
            case Key.End:
                scroll.ScrollToEnd();
                e.Handled = true;
                break;
            case Key.Home:
                scroll.ScrollToHome();
                e.Handled = true;
                break;
            case Key.Left:
            case Key.Right:
                break;
        }
    }

    private void AgreementScroll_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not StartupGateViewModel vm || vm.HasReadAgreement) return;
        if (sender is not ScrollViewer scroll) return;

        var maxOffset = scroll.Extent.Height - scroll.Viewport.Height;
        // Content shorter than the viewport means there's nothing to scroll: already readable.
        if (maxOffset <= 1)
        {
            vm.HasReadAgreement = true;
            return;
        }
        // A two-pixel tolerance counts near-bottom as read: with extent 1000 and viewport 400, the
        // maximum offset is 600, so any offset of 598 or more qualifies.
        if (scroll.Offset.Y >= maxOffset - 2) vm.HasReadAgreement = true;
    }
}
