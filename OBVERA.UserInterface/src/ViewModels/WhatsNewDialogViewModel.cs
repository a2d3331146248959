/*
 * Holds the version and release notes shown after an update, with Title and NotesOrFallback
 * derived from them. The restart and later commands are forwarded to callbacks set by the owner.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace OBVERA.UserInterface.ViewModels;

public partial class WhatsNewDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private string _version = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotesOrFallback))]
    private string _releaseNotes = string.Empty;

    [ObservableProperty]
    private bool _isReady;

    /// <summary>
    /// A blank or whitespace version falls back to the plain title; e.g. "2.1" gives "What's New in
    /// v2.1".
    /// </summary>
    public string Title =>
        string.IsNullOrWhiteSpace(Version)
            ? "What's New"
            : $"What's New in v{Version}";

    public string NotesOrFallback =>
        !string.IsNullOrWhiteSpace(ReleaseNotes)
            ? ReleaseNotes
            : "No release notes were published for this version.";

    public Action? OnRestartNow { get; set; }
    public Action? OnLater { get; set; }

    [RelayCommand]
    public void RestartNow() => OnRestartNow?.Invoke();

    [RelayCommand]
    public void Later() => OnLater?.Invoke();
}
