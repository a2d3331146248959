/*
 * Shows modal dialogs and the platform file and folder pickers for the desktop app. Every in-app
 * dialog goes through ShowOnHostAsync, which moves to the UI thread and waits on a static one-slot
 * semaphore shared by all instances, so only one dialog is open at a time. It then finds the
 * DialogHost named MainHost in any open window and races the dialog's own task against that host
 * closing or leaving the visual tree. It returns a caller-given fallback when there is no host,
 * the host goes away first, or an InvalidOperationException is thrown. The pickers skip the queue
 * and use the main window's StorageProvider, returning an empty string or null when there is no
 * main window or nothing is chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaDialogs.Views;
using OBVERA.Core.Interfaces;
using OBVERA.UserInterface.Controls;

namespace OBVERA.UserInterface;

/// <summary>
/// Shows modal dialogs on the window's dialog host.
/// </summary>
public class DialogService(ILoggingService? logger = null) : IDialogService
{
    // Matches DialogHost Identifier="MainHost" in MainWindow.axaml.
    private const string DialogIdentifier = "MainHost";

    /// <summary>
    /// Optional; every log call is null-conditional, so without a logger the skipped-dialog cases
    /// pass silently.
    /// </summary>
    private readonly ILoggingService? _logger = logger;

    // One dialog at a time; callers wait their turn.
    private static readonly SemaphoreSlim Queue = new(1, 1);

    /// <summary>
    /// Shows a dialog. The wait ends when the result arrives or when the host goes away.
    /// </summary>
    private async Task<T> ShowOnHostAsync<T>(Func<Task<T>> show, T fallback, string what)
    {
        // Called off the UI thread, the method re-enters itself there, so the semaphore, host
        // lookup and event handlers all run on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() => ShowOnHostAsync(show, fallback, what));

        // Acquired before the try, so the finally releases only a slot this call actually holds.
        await Queue.WaitAsync();
        // Declared outside the try so the finally can unsubscribe; null means that step was never
        // reached.
        DialogHostAvalonia.DialogHost? host = null;
        EventHandler<VisualTreeAttachmentEventArgs>? detached = null;
        EventHandler<AvaloniaPropertyChangedEventArgs>? changed = null;

        try
        {
            host = FindHost();
            if (host is null)
            {
                _logger?.Log(Microsoft.Extensions.Logging.LogLevel.Warning,
                    "No window to show a dialog in, skipped: " + what);
                return fallback;
            }

            // Continuations run asynchronously, so setting the result from inside a host event
            // does not run the rest of this method, including the unsubscribe and release, inside
            // that event.
            var gone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The dialog starts before the listeners are attached; its task is what the race below
            // waits on.
            var dialog = show();

            detached = (_, _) => gone.TrySetResult(true);
            changed = (_, e) =>
            {
                // Only IsOpen turning false counts; any other property change is ignored.
                if (e.Property != DialogHostAvalonia.DialogHost.IsOpenProperty || e.NewValue is not false)
                    return;

                // Let a closing dialog deliver its result first.
                Dispatcher.UIThread.Post(() => { if (!dialog.IsCompleted) gone.TrySetResult(true); },
                    DispatcherPriority.Background);
            };

            host.DetachedFromVisualTree += detached;
            host.PropertyChanged += changed;

            // When the dialog's task wins, awaiting it again yields its result, or rethrows its
            // exception.
            if (await Task.WhenAny(dialog, gone.Task) == dialog)
                return await dialog;

            _logger?.Log(Microsoft.Extensions.Logging.LogLevel.Warning,
                "Dialog host closed while a dialog was open: " + what);
            return fallback;
        }
        catch (InvalidOperationException e)
        {
            // An InvalidOperationException from the lookup or the dialog becomes the fallback;
            // other exceptions reach the caller after the finally runs.
            _logger?.Log(Microsoft.Extensions.Logging.LogLevel.Warning,
                "Could not show a dialog (" + e.Message + "), skipped: " + what);
            return fallback;
        }
        finally
        {
            // Removing both handlers stops a host that outlives this call from setting the result
            // later, or keeping this call's objects alive.
            if (host is not null)
            {
                if (detached is not null) host.DetachedFromVisualTree -= detached;
                if (changed is not null) host.PropertyChanged -= changed;
            }

            // Released only after the dialog, fallback and listeners are gone.
            Queue.Release();
        }
    }

    // Void dialogs have no result, so just success and failure.
    private Task ShowOnHostAsync(Func<Task> show, string what)
        => ShowOnHostAsync(async () => { await show(); return true; }, false, what);

    /// <summary>
    /// The open windows the dialog host is looked for in: the desktop lifetime's, unless set
    /// (tests without a desktop lifetime set it).
    /// </summary>
    public Func<IEnumerable<Window>> Windows { get; init; } = () =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows ?? [];

    // The first host with the dialog identifier in any open window.
    private DialogHostAvalonia.DialogHost? FindHost() =>
        Windows()
            .SelectMany(w => w.GetVisualDescendants())
            .OfType<DialogHostAvalonia.DialogHost>()
            .FirstOrDefault(h => Equals(h.Identifier, DialogIdentifier));

    /// <summary>
    /// Single-file open picker; returns an empty string when there is no main window or the user
    /// picks nothing.
    /// </summary>
    public async Task<string> ShowOpenFileDialogAsync(string title, FilePickerFileType filter, string startLocation = "")
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window == null) return string.Empty;

        var pickerOptions = new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [filter]
        };

        // An empty start location leaves the picker's default; a path that cannot be resolved
        // yields null, which also leaves it unset.
        if (startLocation.Length > 0)
            pickerOptions.SuggestedStartLocation = await window.StorageProvider.TryGetFolderFromPathAsync(startLocation);

        var files = await window.StorageProvider.OpenFilePickerAsync(pickerOptions);
        if (files.Count == 0) return string.Empty;

        // Convert to local path; Uri.LocalPath works on Windows and Linux.
        var uri = files[0].Path;
        return uri.IsFile ? uri.LocalPath : uri.ToString().Replace("file://", "");
    }

    /// <summary>
    /// Same flow as the file picker, but for one folder.
    /// </summary>
    public async Task<string> ShowOpenFolderDialogAsync(string title, string startLocation = "")
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window == null) return string.Empty;

        var folderOptions = new FolderPickerOpenOptions { Title = title };
        if (startLocation.Length > 0)
            folderOptions.SuggestedStartLocation = await window.StorageProvider.TryGetFolderFromPathAsync(startLocation);

        var folders = await window.StorageProvider.OpenFolderPickerAsync(folderOptions);
        if (folders.Count == 0) return string.Empty;

        var uri = folders[0].Path;
        return uri.IsFile ? uri.LocalPath : uri.ToString().Replace("file://", "");
    }

    public async Task<string> ShowSaveFileDialogAsync(string title, FilePickerFileType filter)
    {
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window == null) return string.Empty;

        // A cancelled save picker returns null, which becomes an empty string below.
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            FileTypeChoices = [filter]
        });

        var uri = file?.Path;
        if (uri == null) return string.Empty;

        return uri.IsFile ? uri.LocalPath : uri.ToString().Replace("file://", "");
    }

    /// <summary>
    /// GetValueOrDefault turns a dismissed dialog into false, and false is also the fallback, so
    /// any outcome other than an explicit Yes is false.
    /// </summary>
    public async Task<bool> ShowYesNoDialogAsync(
        string message, string? detail = null, string? title = null) =>
        await ShowOnHostAsync(
            async () => (await new ConfirmDialog
            {
                Message = message,
                Detail = detail,
                Title = title,
                PositiveText = "Yes",
                NegativeText = "No"
            }.ShowAsync(DialogIdentifier)).GetValueOrDefault(),
            false, message);

    /// <summary>
    /// Same contract as the yes/no dialog, with caller-chosen button labels and a destructive style
    /// flag.
    /// </summary>
    public async Task<bool> ShowConfirmDialogAsync(
        string message, string positiveText, string negativeText,
        string? detail = null, string? title = null, bool destructive = false) =>
        await ShowOnHostAsync(
            async () => (await new ConfirmDialog
            {
                Message = message,
                Detail = detail,
                Title = title,
                PositiveText = positiveText,
                NegativeText = negativeText,
                IsDestructive = destructive
            }.ShowAsync(DialogIdentifier)).GetValueOrDefault(),
            false, message);

    // A notice with a single button and an optional link.
    public async Task ShowNoticeDialogAsync(
        string title, string message,
        string buttonText = "OK", string? linkText = null, Action? onLink = null)
        => await ShowOnHostAsync(
            async () => (await new ConfirmDialog
            {
                Message = message,
                Title = title,
                PositiveText = buttonText,
                HideNegative = true,
                LinkText = linkText,
                LinkAction = onLink
            }.ShowAsync(DialogIdentifier)).GetValueOrDefault(),
            false, title + ": " + message);

    /// <summary>
    /// A null path asks nothing; the folder opens only after an explicit Yes, so a missing dialog
    /// host means it is never opened.
    /// </summary>
    public async Task PromptOpenFolderDialogAsync(string? path)
    {
        if (path == null) return;
        if (await ShowYesNoDialogAsync("Would you like to open the containing folder?"))
            await OpenFolderAsync(path);
    }

    public async Task OpenFolderAsync(string path)
    {
        // Use the platform launcher to open the folder.
        var launcher = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Launcher;
        // Without a main window or launcher the request is silently dropped.
        if (launcher == null) return;
        await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path));
    }

    /// <summary>
    /// Uses the void overload, so its success flag is discarded and a missing host only shows up in
    /// the log.
    /// </summary>
    public async Task ShowSimpleDialogAsync(string message) =>
        await ShowOnHostAsync(() => new SingleActionDialog { Message = message, ButtonText = "OK" }.ShowAsync(DialogIdentifier), message);

    public async Task ShowDialogWithTitle(string title, string message) =>
        await ShowOnHostAsync(() => new TitledDialog
        {
            Title = title,
            Message = message,
            ButtonText = "OK"
        }.ShowAsync(DialogIdentifier), title + ": " + message);

    /// <summary>
    /// Built on the yes/no dialog, so a dialog that cannot be shown counts as declining the
    /// overwrite.
    /// </summary>
    public async Task<bool> ShowOverwriteDialogAsync(string fileFilePath) =>
        await ShowYesNoDialogAsync(
            "You are about to overwrite a file: " + fileFilePath + ". Do you wish to proceed for this file?");

    public async Task ShowImageDialog(string imagePath, string message)
    {
        Bitmap bitmap;
        // If the image cannot be loaded, only its file name and the error are logged, and a
        // message-only dialog is shown instead.
        try
        {
            bitmap = new Bitmap(imagePath);
        }
        catch (Exception e)
        {
            _logger?.Log(Microsoft.Extensions.Logging.LogLevel.Warning,
                "Could not load image " + Path.GetFileName(imagePath) + ": " + e.Message);
            await ShowSimpleDialogAsync(message);
            return;
        }
        // The bitmap is disposed only after ShowOnHostAsync finishes, which waits for the dialog
        // to close or fall back, so the image stays valid while shown.
        using (bitmap)
            await ShowOnHostAsync(() => new ImageDialog { Message = message, Image = bitmap, ButtonText = "OK" }
                .ShowAsync(DialogIdentifier), message);
    }

    /// <summary>
    /// Shows a save-file dialog with an initial filename pre-filled.
    /// </summary>
    public async Task<string?> ShowSaveFileDialogAsync(string title, string suggestedFileName)
    {
        // Unlike the filter-taking overload, this one returns null rather than an empty string
        // when there is no window or the picker is cancelled.
        var window = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window == null) return null;

        // Derive a file-type filter from the extension, guard against a name without extension.
        var ext = Path.GetExtension(suggestedFileName)?.TrimStart('.');
        // E.g. report.csv gives a "CSV files" filter with pattern *.csv; a name without an
        // extension gives "* files" with *.*.
        if (string.IsNullOrEmpty(ext)) ext = "*";
        var filter = new FilePickerFileType(ext.ToUpperInvariant() + " files")
        {
            Patterns = ["*." + ext]
        };

        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            FileTypeChoices = [filter]
        });

        var uri = file?.Path;
        if (uri == null) return null;
        return uri.IsFile ? uri.LocalPath : uri.ToString().Replace("file://", "");
    }

    /// <summary>
    /// Shows a text-input dialog with an editable field and OK/Cancel buttons.
    /// </summary>
    /// <param name="title">Dialog title</param>
    /// <param name="prependedText">Pre-filled text in the input field</param>
    /// <returns>The user's input, or null if cancelled</returns>
    public async Task<string?> ShowTextInputDialog(string title, string prependedText) =>
        await ShowOnHostAsync<string?>(
            async () => (await new TextInputDialog { Title = title, Text = prependedText }.ShowAsync(DialogIdentifier)).GetValueOrDefault(),
            null, title);
}
