using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using OBVERA.Core.Entities;


namespace OBVERA.UserInterface.ViewModels;


/// <summary>
/// ViewModel for the <see cref="Controls.EditSongDialogView"/>.
/// Owns the song-metadata inputs (artist, song, album, year, version),
/// loads the existing song, and orchestrates save/cancel callbacks.
/// </summary>
public partial class EditSongDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    private string artistName = string.Empty;

    [ObservableProperty]
    private string titleName = string.Empty;

    [ObservableProperty]
    private string albumName = string.Empty;

    [ObservableProperty]
    private string year = string.Empty;

    [ObservableProperty]
    private string version = string.Empty;

    [ObservableProperty]
    private string dlcKey = string.Empty;

    [ObservableProperty]
    private string error = string.Empty;

    [ObservableProperty]
    private bool isSaving;

    /// <summary>The original song being edited — used to compare DLC key changes.</summary>
    private Song? _originalSong;

    public Song? OriginalSong => _originalSong;

    /// <summary>
    /// Called after the user confirms. Receives this VM and is responsible for closing
    /// the dialog when done.
    /// </summary>
    public Func<EditSongDialogViewModel, Task>? OnSave { get; set; }

    public Action? OnCancel { get; set; }

    /// <summary>
    /// Fills the form fields with the current song's metadata.
    /// </summary>
    public void LoadSong(Song song)
    {
        _originalSong = song;

        ArtistName = song.ArtistName.Value;
        TitleName = song.Title.Value;
        AlbumName = song.AlbumName.Value;
        // Year is shown as text; the form keeps it as a string and this class does not parse it
        // back.
        Year = song.Year.ToString();
        // A missing version shows as an empty field rather than a placeholder value.
        Version = song.Version?.ToString() ?? string.Empty;
        DlcKey = song.DlcKey;
    }

    /// <summary>
    /// Whether the user has changed the DLC key from its original value.
    /// </summary>
    public bool DlcKeyChanged
    {
        get
        {
            // Requires LoadSong to have run first; otherwise the null-forgiving access throws. The
            // edited key is trimmed but the original is not, so an original with surrounding
            // spaces counts as changed.
            return !string.Equals(DlcKey.Trim(), _originalSong!.DlcKey, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Validates a Rocksmith 2014 DLC key.
    /// Returns null when the key is valid; otherwise the error message.
    /// </summary>
    public static string? ValidateDlcKey(string key)
    {
        // Trimmed before every check, so " ab " has length 2 and fails the minimum.
        key = key.Trim();

        if (key.Length < 3)
            return "The DLC key needs at least 3 characters.";

        if (key.Length > 40)
            return "The DLC key can be 40 characters at most.";

        // Only ASCII letters count, so an accented first letter such as "É" is rejected.
        if (!char.IsAsciiLetter(key[0]))
            return "The DLC key has to start with a letter.";

        // Rejects spaces, underscores and hyphens as well as non-ASCII; "Song1" passes, "Song_1"
        // fails.
        if (!key.All(char.IsAsciiLetterOrDigit))
            return "The DLC key can only use letters A-Z and digits 0-9.";

        return null;
    }

    [RelayCommand]
    public async Task Save()
    {
        if (IsSaving)
            return;

        IsSaving = true;
        Error = string.Empty;

        try
        {
            // Validate DLC key if it was changed
            if (DlcKeyChanged)
            {
                var validationError = ValidateDlcKey(DlcKey);
                if (validationError is not null)
                {
                    Error = validationError;
                    // Returning here still runs the finally block, so IsSaving is reset.
                    return;
                }
            }

            if (OnSave is not null)
                await OnSave(this);
        }
        catch (Exception ex)
        {
            // The dialog stays open on failure so the edits are not lost.
            Error = $"Failed to save: {ex.Message}";
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    public void Cancel() => OnCancel?.Invoke();
}
