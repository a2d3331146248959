using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;



namespace OBVERA.UserInterface.ViewModels;


/// <summary>
/// ViewModel for the <see cref="Controls.CreateProjectDialogView"/>.
/// Owns the song-metadata inputs (artist, song, album, year), runs validation,
/// and invokes the <see cref="OnCreate"/> callback to finish creating the project.
/// </summary>
public partial class CreateProjectDialogViewModel : ViewModelBase
{
    [ObservableProperty]
    private string artistName = string.Empty;

    [ObservableProperty]
    private string songName = string.Empty;

    [ObservableProperty]
    private string albumName = string.Empty;

    [ObservableProperty]
    private string year = string.Empty;

    [ObservableProperty]
    private string error = string.Empty;

    [ObservableProperty]
    private bool isCreating;

    /// <summary>
    /// Called after the user confirms. Receives this VM and is responsible for closing
    /// the dialog when done.
    /// </summary>
    public Func<CreateProjectDialogViewModel, Task>? OnCreate { get; set; }

    public Action? OnCancel { get; set; }

    [RelayCommand]
    public async Task Create()
    {
        // Prevent re-entry while a create is already running.
        if (IsCreating)
            return;

        // Only artist and song are required; album and year may stay empty and are not validated
        // here.
        if (string.IsNullOrWhiteSpace(ArtistName))
        {
            Error = "Artist name is required.";
            return;
        }

        if (string.IsNullOrWhiteSpace(SongName))
        {
            Error = "Song name is required.";
            return;
        }

        // Set before awaiting the callback so a second Create during the await returns at the
        // re-entry check.
        IsCreating = true;
        // Clears a previous validation or failure message only once both required fields pass.
        Error = string.Empty;

        try
        {
            // With no callback assigned, Create only validates and the dialog stays open.
            if (OnCreate is not null)
                await OnCreate(this);
        }
        catch (Exception ex)
        {
            // A failing callback leaves the dialog open with its message; the fields keep their
            // input for a retry.
            Error = $"Failed to create project: {ex.Message}";
        }
        finally
        {
            // Always reset, even after a failure, so the user can try again.
            IsCreating = false;
        }
    }

    [RelayCommand]
    public void Cancel() => OnCancel?.Invoke();
}
