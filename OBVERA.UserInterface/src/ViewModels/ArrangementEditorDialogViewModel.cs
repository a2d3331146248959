using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using OBVERA.Core.Entities;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>
/// ViewModel for the arrangement editor dialog.
/// Allows editing song metadata and per-arrangement tuning offsets and pitch.
/// </summary>
public partial class ArrangementEditorDialogViewModel : ViewModelBase
{
    private Song _originalSong = null!;

    [ObservableProperty]
    private string songTitle = string.Empty;

    [ObservableProperty]
    private string songArtist = string.Empty;

    [ObservableProperty]
    private ObservableCollection<EditableArrangement> arrangements = new();

    [ObservableProperty]
    private EditableArrangement? selectedArrangement;

    [ObservableProperty]
    private string error = string.Empty;

    [ObservableProperty]
    private bool isSaving;

    /// <summary>
    /// The original song reference (for reading data after save).
    /// </summary>
    public Song OriginalSong => _originalSong;

    /// <summary>
    /// Called by the dialog service when the user confirms save.
    /// </summary>
    public Func<ArrangementEditorDialogViewModel, Task>? OnSave { get; set; }

    /// <summary>
    /// Called when the user cancels.
    /// </summary>
    public Action? OnCancel { get; set; }

    /// <summary>
    /// Loads a song's metadata and arrangements into the editor.
    /// Skips the Vocals arrangement as it's not user-editable.
    /// </summary>
    public void LoadSong(Song song)
    {
        _originalSong = song;
        SongTitle = song.Title.Value;
        SongArtist = song.ArtistName.Value;
        Arrangements.Clear();

        foreach (Arrangement arr in song.Arrangements)
        {
            // Any arrangement whose name contains "Vocals", in any letter case, is left out of the
            // editor list, so Save never validates it.
            if (arr.ArrangementName.Contains("Vocals", StringComparison.OrdinalIgnoreCase)) continue;

            Arrangements.Add(new EditableArrangement
            {
                PersistentId = arr.PersistentId,
                ArrangementName = arr.ArrangementName,
                Tuning = arr.Tuning,
                TuningValues = EditableArrangement.FormatTuning(arr.TuningOffsets ?? Array.Empty<short>()),
                TuningPitch = EditableArrangement.FormatPitch(arr.TuningPitch ?? EditableArrangement.DefaultBasePitch),
                OriginalTuning = (short[])arr.TuningOffsets?.Clone() ?? Array.Empty<short>(),
                OriginalPitch = arr.TuningPitch ?? EditableArrangement.DefaultBasePitch,
                ToneBase = arr.ToneBase,
                Tones = arr.Tones,
                ScrollSpeed = arr.ScrollSpeed?.ToString("F1") ?? "",
                CapoFret = arr.CapoFret?.ToString() ?? ""
            });
        }

        // With no editable arrangements the selection is left as it was, which may be null.
        if (Arrangements.Count > 0)
        {
            SelectedArrangement = Arrangements[0];
        }
    }

    [RelayCommand]
    public async Task Save()
    {
        // Guards against a second save starting while the first is still awaiting OnSave.
        if (IsSaving) return;
        IsSaving = true;
        Error = string.Empty;

        try
        {
            // Validate all arrangements before persisting, so a bad value in a
            // later arrangement doesn't leave the song half-edited in memory.
            foreach (var arr in Arrangements)
            {
                var (_, _, _, error) = arr.ReadTuning();
                if (error is not null)
                {
                    Error = error;
                    // Selecting the failing arrangement brings its bad value into view; the loop
                    // stops at the first error, so later ones show only on the next save.
                    SelectedArrangement = arr;
                    return;
                }
            }

            // Validation still runs when no OnSave handler is set; in that case nothing is
            // persisted.
            if (OnSave is not null)
            {
                await OnSave(this);
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown by OnSave end up here, so the dialog shows them and stays open
            // instead of crashing.
            Error = "Failed to save: " + ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    public void Cancel()
    {
        OnCancel?.Invoke();
    }
}
