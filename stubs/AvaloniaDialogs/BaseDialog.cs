// Stand-in for the AvaloniaDialogs package: dialogs are UserControls shown on a DialogHost
// (DialogHostAvalonia) and closed from inside, handing their result back to ShowAsync. A dialog
// opened while another is open shows on top of it; closing it brings the one below back.
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.VisualTree;
using DialogHostAvalonia;

namespace AvaloniaDialogs.Views;

/// <summary>A dialog without a result.</summary>
public class BaseDialog : UserControl
{
    private string? _hostIdentifier;
    private bool _isOpen;

    /// <summary>Shows the dialog on the host named <paramref name="hostIdentifier"/>; ends when it closes.</summary>
    public Task ShowAsync(string? hostIdentifier = null) => ShowOnHost(hostIdentifier);

    /// <summary>Closes the dialog with no result.</summary>
    public void Close() => CloseWith(null);

    private protected async Task<object?> ShowOnHost(string? hostIdentifier)
    {
        if (_isOpen)
            throw new InvalidOperationException("The dialog is already open.");
        _hostIdentifier = hostIdentifier;
        _isOpen = true;
        // A close from outside (a click away from the dialog) also ends it.
        try { return await DialogHost.Show(this, hostIdentifier); }
        finally { _isOpen = false; }
    }

    private protected void CloseWith(object? result)
    {
        // The host shows only its topmost dialog, so a dialog that isn't on screen (not open, or
        // covered by one opened after it) has nothing to close.
        if (!_isOpen || this.FindAncestorOfType<DialogHost>() is not { } host || !ReferenceEquals(host.DialogContent, this))
            return;
        _isOpen = false;
        DialogHost.Close(_hostIdentifier, result);
    }
}

/// <summary>A dialog that closes with a value of type <typeparamref name="T"/>, or with none.</summary>
public class BaseDialog<T> : BaseDialog
{
    /// <summary>
    /// Shows the dialog on the host named <paramref name="hostIdentifier"/>. The result has the
    /// value given to <see cref="Close(T)"/>, and no value when the dialog closed without one.
    /// </summary>
    public new async Task<Optional<T>> ShowAsync(string? hostIdentifier = null) =>
        await ShowOnHost(hostIdentifier) is Optional<T> result ? result : Optional<T>.Empty;

    /// <summary>Closes the dialog with <paramref name="result"/>.</summary>
    public void Close(T result) => CloseWith(new Optional<T>(result));
}
