using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBVERA.Core.Entities;
using OBVERA.LocalTools.PsarcTools;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>
/// Backs the lyrics viewer dialog: the vocals arrangement to read, with problem highlighting and
/// playback following.
/// </summary>
public partial class LyricsViewerDialogViewModel : ViewModelBase
{
    private readonly LyricsService? _lyrics;
    private readonly AudioPlayerViewModel? _player;

    /// <summary>The song whose lyrics are shown; null when viewing a project's vocals file.</summary>
    private Song? _song;
    /// <summary>The latest load; superseded loads abort.</summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>Whether the audio player is being followed.</summary>
    private bool _attached;

    /// <summary>The heading, usually artist - title.</summary>
    [ObservableProperty] private string _heading = string.Empty;

    /// <summary>Whether an arrangement is being decoded.</summary>
    [ObservableProperty] private bool _isLoading;

    /// <summary>Whether the song has a vocals arrangement at all.</summary>
    [ObservableProperty] private bool _hasLyrics;

    /// <summary>The line and syllable counts, and whether a custom font is used.</summary>
    [ObservableProperty] private string _summary = string.Empty;

    /// <summary>Why there are no lyrics (or how they couldn't be read).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string _message = string.Empty;

    /// <summary>Whether a message is showing instead of lyrics.</summary>
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    /// <summary>Every vocals arrangement the PSARC carries; more than one gets a picker.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMultipleDocuments))]
    private IReadOnlyList<LyricsDocument> _documents = Array.Empty<LyricsDocument>();

    /// <summary>The arrangement shown.</summary>
    [ObservableProperty]
    private LyricsDocument? _selectedDocument;

    /// <summary>Whether there is more than one arrangement to pick from.</summary>
    public bool HasMultipleDocuments => Documents.Count > 1;

    /// <summary>The arrangement's lines.</summary>
    public ObservableCollection<LyricLineRow> Lines { get; } = new();

    /// <summary>The findings the filter keeps.</summary>
    public ObservableCollection<LyricsFindingRow> Findings { get; } = new();

    /// <summary>The summary's per-severity filters.</summary>
    [ObservableProperty]
    private IReadOnlyList<LyricsFindingFilter> _filters = Array.Empty<LyricsFindingFilter>();

    /// <summary>Which findings are listed.</summary>
    [ObservableProperty]
    private LyricsFindingFilter? _selectedFilter;

    /// <summary>The line picked in the list or on the timeline.</summary>
    [ObservableProperty]
    private LyricLineRow? _selectedLine;

    /// <summary>The line the playing song is up to.</summary>
    [ObservableProperty]
    private LyricLineRow? _currentLine;

    /// <summary>The finding whose line to show.</summary>
    [ObservableProperty]
    private LyricsFindingRow? _selectedFinding;

    /// <summary>Why no findings are listed at this level.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFindings))]
    private string _emptyFindingsText = "No problems found.";

    /// <summary>Whether there are findings to list.</summary>
    public bool HasFindings => Findings.Count > 0;

    /// <summary>Playback status under the viewer.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPlaybackHint))]
    private string _playbackHint = string.Empty;

    /// <summary>Whether a hint is showing.</summary>
    public bool HasPlaybackHint => !string.IsNullOrEmpty(PlaybackHint);

    /// <summary>Whether the playing song is this one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayButtonText))]
    private bool _isFollowingPlayback;

    /// <summary>Whether the player is available.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PlayPauseCommand))]
    private bool _canPlay;

    /// <summary>The player's toggle, or null when there is none.</summary>
    public Func<Task>? PlayPauseRequested { get; set; }

    /// <summary>The play button's label.</summary>
    public string PlayButtonText => IsFollowingPlayback ? "Pause" : "Play";

    /// <summary>Scrolls the list to this line.</summary>
    public event Action<LyricLineRow>? ScrollToLineRequested;

    /// <summary>Jumps the player to a timeline percentage.</summary>
    public Action<double> SeekToPercent { get; set; }

    /// <summary>Closes the dialog.</summary>
    public Action? OnClose { get; set; }

    /// <summary>Design-time.</summary>
    public LyricsViewerDialogViewModel()
    {
        SeekToPercent = _ => { };
    }

    /// <summary>Creates the view-model.</summary>
    public LyricsViewerDialogViewModel(LyricsService lyrics, AudioPlayerViewModel audioPlayer)
    {
        _lyrics = lyrics;
        _player = audioPlayer;
        SeekToPercent = percent => _player.Seek(percent);
    }

    /// <summary>Loads a song's vocals arrangement from its PSARC.</summary>
    public Task LoadSongAsync(Song song)
    {
        _song = song;
        Heading = $"{song.ArtistName.Value} - {song.Title.Value}";
        Attach();
        RefreshPlaybackState();
        return LoadAsync(ct => _lyrics!.LoadFromSongAsync(song, ct));
    }

    /// <summary>Loads a project's vocals file: the arrangement "Save Project" writes.</summary>
    public Task LoadProjectAsync(string artist, string title, string vocalsXmlPath, LyricsXmlOptions options)
    {
        _song = null;
        Heading = string.IsNullOrWhiteSpace(artist) ? title : $"{artist} - {title}";
        RefreshPlaybackState();
        return LoadAsync(_ => Task.FromResult(_lyrics!.LoadFromXmlFile(vocalsXmlPath, options)));
    }

    private async Task LoadAsync(Func<CancellationToken, Task<LyricsLoadResult>> load)
    {
        // Cancelling the previous token before replacing it makes any in-flight load see
        // cancellation, so it stops writing its result and leaves IsLoading to the newer load.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        IsLoading = true;
        Message = string.Empty;
        // Clearing the documents before the decode keeps the previous song's lines and findings
        // from showing while the new one loads.
        Documents = Array.Empty<LyricsDocument>();
        SelectedDocument = null;
        ClearDocument();
        RefreshPlaybackState();

        try
        {
            // The token is checked again after the await because a load that ignores the token, as
            // the project XML load does, still finishes; only the check stops a superseded result
            // from replacing the current one.
            var result = await Task.Run(() => load(ct), ct);
            if (ct.IsCancellationRequested)
            {
                return;
            }

            ShowResult(result);
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer load or by closing.
        }
        catch (Exception ex)
        {
            ShowResult(LyricsLoadResult.Unreadable("Couldn't load the lyrics: " + ex.Message));
        }
        finally
        {
            // A cancelled load leaves IsLoading alone, since the newer load that cancelled it has
            // already set it and still owns it.
            if (!ct.IsCancellationRequested)
            {
                IsLoading = false;
            }
            RefreshPlaybackState();
        }
    }

    /// <summary>Publishes a finished decode.</summary>
    public void ShowResult(LyricsLoadResult result)
    {
        // A failed status and a loaded result with no documents both end here; with no message of
        // its own the result shows the generic no-lyrics text.
        if (result.Status != LyricsLoadStatus.Loaded || result.Documents.Count == 0)
        {
            Documents = Array.Empty<LyricsDocument>();
            SelectedDocument = null;
            ClearDocument();
            Message = result.Message ?? "This song has no lyrics.";
            return;
        }

        Message = string.Empty;
        Documents = result.Documents;
        // Setting the first document fires OnSelectedDocumentChanged, which builds the lines,
        // filters and summary.
        SelectedDocument = result.Documents[0];
    }

    /// <summary>Copies the current filter's findings into the list.</summary>
    private void ApplyFilter()
    {
        Findings.Clear();
        var document = SelectedDocument;
        if (document != null && SelectedFilter != null)
        {
            var severity = SelectedFilter.Severity;
            foreach (var finding in document.Findings)
            {
                // A null severity is the "All" filter and keeps every finding.
                if (severity != null && finding.Severity != severity.Value)
                {
                    continue;
                }

                Findings.Add(new LyricsFindingRow(finding));
            }
        }

        // With no document, or a document without findings, the text reads "No problems found.";
        // otherwise the level is empty only because of the filter.
        EmptyFindingsText = document is { Findings.Count: > 0 } ? "Nothing at this level." : "No problems found.";
        // HasFindings reads the collection count, so it is raised by hand after the collection
        // changes.
        OnPropertyChanged(nameof(HasFindings));
    }

    /// <summary>Drops the lines, the findings, the filters and the selection.</summary>
    private void ClearDocument()
    {
        Lines.Clear();
        Findings.Clear();
        Filters = Array.Empty<LyricsFindingFilter>();
        SelectedFilter = null;
        SelectedLine = null;
        SelectedFinding = null;
        CurrentLine = null;
        HasLyrics = false;
        Summary = string.Empty;
        OnPropertyChanged(nameof(HasFindings));
    }

    /// <summary>Makes this the current line and, while the song is playing, seeks the player to it.</summary>
    public void ActivateLine(LyricLineRow row)
    {
        SelectedLine = row;

        // Seeking happens only while this song is the one playing and its duration is known;
        // otherwise the click just selects the line.
        if (_player is null || !IsPlayingThisSong() || _player.Duration <= 0)
        {
            return;
        }

        var seconds = row.Line.StartMs / 1000.0;
        // A line starting at 30000 ms in a 120 s song seeks to 25%; the clamp keeps lines past the
        // audio's end within 0 to 100.
        SeekToPercent(Math.Clamp(seconds / _player.Duration * 100d, 0d, 100d));
        // No scroll here because the clicked line is already in view.
        UpdateCurrentLine(seconds, scroll: false);
    }

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task PlayPause()
    {
        if (PlayPauseRequested is null)
        {
            return;
        }

        try
        {
            await PlayPauseRequested();
        }
        catch (Exception ex)
        {
            PlaybackHint = "Couldn't play this song: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Close()
    {
        Detach();
        // The load is cancelled after detaching so a late decode neither updates a closed dialog
        // nor leaves the player's handler attached.
        _loadCts?.Cancel();
        OnClose?.Invoke();
    }

    /// <summary>Starts following the audio player (songs only).</summary>
    private void Attach()
    {
        // The flag stops a second LoadSongAsync on the same dialog from subscribing twice, which
        // would make each position change run twice.
        if (_attached || _player is null)
        {
            return;
        }

        _player.PropertyChanged += OnPlayerPropertyChanged;
        _attached = true;
    }

    /// <summary>Stops following the audio player.</summary>
    public void Detach()
    {
        if (!_attached || _player is null)
        {
            return;
        }

        _player.PropertyChanged -= OnPlayerPropertyChanged;
        _attached = false;
    }

    private void OnPlayerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AudioPlayerViewModel.Position):
                if (IsPlayingThisSong())
                {
                    // Position is read as seconds and converted to milliseconds in
                    // UpdateCurrentLine.
                    UpdateCurrentLine(_player!.Position, scroll: true);
                }
                break;
            case nameof(AudioPlayerViewModel.IsPlaying):
            case nameof(AudioPlayerViewModel.FilePath):
                RefreshPlaybackState();
                break;
        }
    }

    private bool IsThisSongInPlayer() =>
        _player is not null
        && _song is not null
        && !string.IsNullOrEmpty(_song.AudioFile)
        && string.Equals(_player.FilePath, _song.AudioFile, StringComparison.OrdinalIgnoreCase);

    private bool IsPlayingThisSong() => IsThisSongInPlayer() && _player!.IsPlaying;

    private static bool IsPlaybackBlocked(Song song)
    {
        // songs.psarc and its disabled twin live alongside song packs; never play those files.
        var fileName = song.FileName ?? string.Empty;
        // Any one of these checks blocks playback; a null file name counts as empty and is blocked
        // only when the song is part of a pack.
        return song.IsPartOfPack
               || fileName.EndsWith("songs.psarc", StringComparison.OrdinalIgnoreCase)
               || fileName.EndsWith("songs.disabled.psarc", StringComparison.OrdinalIgnoreCase)
               || fileName.Contains("rs1compatibility", StringComparison.OrdinalIgnoreCase)
               || OBVERA.Core.Constants.IsSongPackPath(fileName);
    }

    private void RefreshPlaybackState()
    {
        if (_song is null || _player is null)
        {
            IsFollowingPlayback = false;
            CanPlay = false;
            PlaybackHint = string.Empty;
            return;
        }

        if (IsPlaybackBlocked(_song))
        {
            IsFollowingPlayback = false;
            CanPlay = false;
            PlaybackHint = "Song packs can't be played here, so the lyrics won't follow the audio.";
            return;
        }

        IsFollowingPlayback = IsPlayingThisSong();
        // Play stays disabled while loading or when the arrangement has no lines, since there is
        // nothing to follow.
        CanPlay = PlayPauseRequested is not null && !IsLoading && HasLyrics;

        // When another file is in the player, the highlight is dropped so a stale line isn't shown
        // as current.
        if (!IsThisSongInPlayer())
        {
            SetCurrentLine(null);
        }
        else if (IsFollowingPlayback)
        {
            UpdateCurrentLine(_player.Position, scroll: true);
        }

        PlaybackHint = IsFollowingPlayback
            ? "Following the song. Click a line to jump to it."
            : CanPlay
                ? "Play the song to follow along."
                : string.Empty;
    }

    private void UpdateCurrentLine(double positionSeconds, bool scroll)
    {
        var document = SelectedDocument;
        if (document is null)
        {
            return;
        }

        // The position is rounded to whole milliseconds, so 12.3456 s looks up 12346 ms.
        var index = document.LineIndexAt((int)Math.Round(positionSeconds * 1000.0));
        // An index outside the row list, including a negative one for a position between or before
        // lines, clears the current line.
        var row = index >= 0 && index < Lines.Count ? Lines[index] : null;
        // Returning when the line is unchanged keeps frequent position updates from rescrolling
        // the list.
        if (ReferenceEquals(row, CurrentLine))
        {
            return;
        }

        SetCurrentLine(row);
        if (row is not null && scroll)
        {
            ScrollToLineRequested?.Invoke(row);
        }
    }

    private void SetCurrentLine(LyricLineRow? row)
    {
        if (ReferenceEquals(row, CurrentLine))
        {
            return;
        }

        if (CurrentLine is not null)
        {
            // Only one row carries IsCurrent; the previous one is unset before the next is marked.
            CurrentLine.IsCurrent = false;
        }

        CurrentLine = row;
        if (row is not null)
        {
            row.IsCurrent = true;
        }
    }

    partial void OnSelectedDocumentChanged(LyricsDocument? value)
    {
        // Clearing first keeps an old document's rows and filters out of a newly picked one, and
        // also applies when the selection becomes null.
        ClearDocument();
        if (value is null)
        {
            return;
        }

        // The worst severity among each line's findings.
        var severityByLine = value.Findings
            .Where(f => f.LineIndex is not null)
            .GroupBy(f => f.LineIndex!.Value)
            .ToDictionary(g => g.Key, g => g.Max(f => f.Severity));

        foreach (var line in value.Lines)
        {
            Lines.Add(new LyricLineRow(line, severityByLine.GetValueOrDefault(line.Index)));
        }

        var bySeverity = value.Findings
            .GroupBy(f => f.Severity)
            .ToDictionary(g => g.Key, g => g.Count());

        // "All" is always first and always present, even with zero findings, so the filter list is
        // never empty once a document is shown.
        var filters = new List<LyricsFindingFilter> { new($"All ({value.Findings.Count})", null) };
        foreach (var (severity, label) in new[]
                 {
                     (OBVERA.Core.Entities.SongIssueSeverity.Error, "Errors"),
                     (OBVERA.Core.Entities.SongIssueSeverity.Warning, "Warnings"),
                     (OBVERA.Core.Entities.SongIssueSeverity.Info, "Info")
                 })
        {
            // Severities with no findings get no filter; the order is fixed at errors, warnings,
            // info, whatever order the findings come in.
            if (bySeverity.TryGetValue(severity, out var count))
            {
                filters.Add(new LyricsFindingFilter($"{label} ({count})", severity));
            }
        }

        Filters = filters;
        SelectedFilter = filters[0];

        HasLyrics = value.Lines.Count > 0;
        // An arrangement with no lines shows this message instead of an empty list.
        Message = HasLyrics ? string.Empty : "This vocals arrangement is empty.";

        // The counts are singular only at exactly one, so zero reads "0 lines · 0 syllables".
        var syllables = value.Notes.Count == 1 ? "1 syllable" : $"{value.Notes.Count} syllables";
        var lines = value.Lines.Count == 1 ? "1 line" : $"{value.Lines.Count} lines";
        Summary = value.UsesCustomFont ? $"{lines} · {syllables} · custom font" : $"{lines} · {syllables}";

        // HasLyrics has just changed, and it decides whether Play can be enabled.
        RefreshPlaybackState();
    }

    partial void OnSelectedFilterChanged(LyricsFindingFilter? value) => ApplyFilter();

    /// <summary>Picking a finding jumps to its line.</summary>
    partial void OnSelectedFindingChanged(LyricsFindingRow? value)
    {
        // A finding without a line index, or with one outside the rows, changes nothing, so
        // file-wide findings can still be picked safely.
        if (value?.Finding.LineIndex is not { } index || index < 0 || index >= Lines.Count)
        {
            return;
        }

        var row = Lines[index];
        SelectedLine = row;
        ScrollToLineRequested?.Invoke(row);
    }
}
