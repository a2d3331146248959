using Avalonia.Platform.Storage;
using System;
using System.Threading.Tasks;

namespace OBVERA.Core.Interfaces;

/// <summary>
/// Non-UI file/folder/message dialog operations. The XAML-navigation dialogs (About, confirmations,
/// options...) are <c>DialogCoordinator</c> calls instead; these remain the platform window/file
/// prompts, backed by <c>DialogService</c> in the UI project. Abstracted so the UI-agnostic core no
/// longer references Avalonia.Controls/MessageBox or the Windows 10 toolkit.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Two overloads share the name ShowSaveFileDialogAsync; the second takes a suggested file name
    /// and returns a nullable path, so callers must pick by argument type.
    /// </summary>
    Task<string> ShowOpenFileDialogAsync(string title, FilePickerFileType filter, string startLocation = "");
    /// <summary>
    /// Returns the chosen path as a non-nullable string; callers should check what comes back
    /// before treating it as a folder.
    /// </summary>
    Task<string> ShowOpenFolderDialogAsync(string title, string suggestedStartFolder);
    Task<string> ShowSaveFileDialogAsync(string title, FilePickerFileType filter);
    /// <summary>
    /// Two-button sticky confirmation: Yes/No. Returns when either is clicked.
    /// No title bar (so the user can't dismiss it with the OS X). Optional
    /// <paramref name="detail"/> renders a secondary line under <paramref name="message"/>.
    /// </summary>
    Task<bool> ShowYesNoDialogAsync(string message, string? detail = null, string? title = null);

    /// <summary>
    /// Custom-labelled two-choice confirmation for context-sensitive prompts (for example "Keep ID"
    /// / "Replace"), no title bar. The returned bool is true when <paramref name="positiveText"/> is
    /// chosen and false for <paramref name="negativeText"/>, so callers never compare localized labels.
    /// <paramref name="destructive"/> styles the positive (Danger) button for destructive work.
    /// </summary>
    Task<bool> ShowConfirmDialogAsync(string message, string positiveText, string negativeText, string? detail = null, string? title = null, bool destructive = false);

    /// <summary>One-button control-centre notice, no title bar. Optional "view online" hyperlink: if <paramref name="linkText"/> and <paramref name="onLink"/> are both supplied, the notice renders the link and invokes <paramref name="onLink"/> (the caller decides how to open the URL) when it is clicked.</summary>
    Task ShowNoticeDialogAsync(string title, string message, string buttonText = "OK", string? linkText = null, Action? onLink = null);

    /// <summary>
    /// Distinct from OpenFolderAsync by name only; the interface does not say which one asks the
    /// user first.
    /// </summary>
    Task PromptOpenFolderDialogAsync(string path);
    Task OpenFolderAsync(string path);
    Task ShowSimpleDialogAsync(string message);
    /// <summary>
    /// Named without the Async suffix, yet it returns a Task and should be awaited like the other
    /// prompts.
    /// </summary>
    Task ShowDialogWithTitle(string title, string message);
    /// <summary>
    /// True means the user agreed to overwrite the given file.
    /// </summary>
    Task<bool> ShowOverwriteDialogAsync(string fileFilePath);
    /// <summary>Show an image in a themed dialog with an optional caption.</summary>
    Task ShowImageDialog(string imagePath, string message = "");

    /// <summary>
    /// Single-line text-entry modal (constrained to ASCII). Used to capture mod/archive
    /// naming conventions per batch-tool vision. Returns the entered text, or null on cancel.
    /// </summary>
    Task<string?> ShowTextInputDialog(string title, string prependedText = "");

    /// <summary>
    /// Save-as dialog that lets the user name a file before choosing where to write it.
    /// Returns the chosen path (or null if cancelled). Use when the caller doesn't already
    /// have a target path and just wants the user to pick one.
    /// </summary>
    Task<string?> ShowSaveFileDialogAsync(string title, string suggestedFileName);
}
