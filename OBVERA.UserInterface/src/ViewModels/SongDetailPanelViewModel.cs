using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using OBVERA.Core;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Audio;
using OBVERA.LocalTools.Ignition;
using OBVERA.LocalTools.Tags;
using Microsoft.Extensions.Logging;
using OBVERA.LocalTools.DlcImageOperations;
using OBVERA.LocalTools.PsarcTools;
using OBVERA.UserInterface.Services;

namespace OBVERA.UserInterface.ViewModels;

public partial class SongDetailPanelViewModel : ViewModelBase,
    IDisposable, IRecipient<SongUserDataChanged>
{
    public const string DefaultTagColor = "#FF94C4F1";
    private readonly AudioFacade? _audio;
    private readonly ILoggingService? _logger;
    private readonly IgnitionApiClient? _apiClient;
    private readonly SongUserDataStore? _userData;
    private readonly TagService? _tags;
    private readonly IMessenger? _messenger;
    private readonly ISongIgnitionActions? _ignition;

    /// <summary>
    /// Set while this panel is applying external changes (the selected
    /// song) or receiving one. Suppresses writes: no feedback loop, no
    /// use-bump or mtime bump when nothing was actually edited here.
    /// </summary>
    private bool _loadingSong;

    /// <summary>
    /// Set while this panel is sending a SongUserDataChanged message.
    /// Prevents loop when other recipients send their own messages.
    /// </summary>
    private bool _sending;

    public SongDetailPanelViewModel() { }

    public SongDetailPanelViewModel(
        AudioFacade audio,
        AudioPlayerViewModel audioPlayer,
        ILoggingService logger,
        IgnitionApiClient apiClient,
        SongUserDataStore userData,
        TagService tags,
        IMessenger messenger,
        ISongIgnitionActions ignition)
    {
        _audio = audio;
        AudioPlayer = audioPlayer;
        _logger = logger;
        _apiClient = apiClient;
        _userData = userData;
        _tags = tags;
        _messenger = messenger;
        _ignition = ignition;
        messenger?.Register(this);
    }

    [ObservableProperty]
    private Song? _selectedSong;
    [ObservableProperty]
    private Bitmap? _albumArt;
    [ObservableProperty]
    private string? _error = string.Empty;
    [ObservableProperty]
    private bool _isLoading;
    [ObservableProperty]
    private bool _isExtractingAudio;

    // Pre-formatted header text — computed once on selection rather than per
    // bind.
    [ObservableProperty]
    private string _subtitle = string.Empty;

    // Sidebar actions: shown only while Ignition is signed in and the song is
    // known to Ignition.
    [ObservableProperty]
    private bool _canUseFavorites;
    // false = not favorited, true = favorited (optimistic).
    [ObservableProperty]
    private bool _isSaved;
    [ObservableProperty]
    private bool _isLoved;
    [ObservableProperty]
    private bool _isSaveBusy;
    [ObservableProperty]
    private bool _isLoveBusy;

    // "Update available": set when the song reports a newer Ignition release.
    [ObservableProperty]
    private bool _hasUpdate;
    [ObservableProperty]
    private string _localVersionLabel = string.Empty;
    [ObservableProperty]
    private string _latestVersionLabel = string.Empty;

    // Arrangement cards, rebuilt once per selection in ShowSongData; the
    // relative last-played timestamps are computed at build time and drift
    // until the next selection rebuilds the list.
    [ObservableProperty]
    private IReadOnlyList<ArrangementCard> _arrangementCards = Array.Empty<ArrangementCard>();

    /// <summary>
    /// Delay before the notes edit box auto-saves after typing pauses. Defaults
    /// to the store's; a test shortens it so the save path runs under the test
    /// timeout.
    /// </summary>
    public TimeSpan NotesSaveDelay { get; set; } = SongUserDataStore.DefaultSaveDelay;

    /// <summary>
    /// The song's user tags, for the read-out.
    /// </summary>
    public ObservableCollection<string> Tags { get; } = new();

    /// <summary>
    /// Every user tag not already on this song, for the add picker.
    /// Count = number of songs using it, shown alongside the name.
    /// </summary>
    public ObservableCollection<TagOption> AvailableTags { get; } = new();

    // --- Detail-panel action events -------------------------------------
    // The panel can present the Repair / Edit Info / View Lyrics actions, but owns no dialogs or
    // tool orchestration — that lives in the window. These are optional: left null, the
    // corresponding command is simply inert, and the panel stays decoupled.
    /// <summary>Raised by the Repair sidebar action; the window owns the tool.</summary>
    public Func<Song, Task>? RepairRequested { get; set; }
    /// <summary>Raised by the Edit Info sidebar action; the window owns the dialog.</summary>
    public Func<Song, Task>? EditInfoRequested { get; set; }
    /// <summary>Raised by the View Lyrics sidebar action; the window shows the read-only viewer.</summary>
    public Func<Song, Task>? ViewLyricsRequested { get; set; }

    // Plugin detail-panel actions (the "More" dropdown), supplied by the host window.
    // Observable so the open panel updates its More menu when the list is replaced.
    [ObservableProperty]
    private IReadOnlyList<DetailPanelAction> _moreActions = Array.Empty<DetailPanelAction>();

    /// <summary>
    /// The preview audio player; null when the panel was built without services.
    /// </summary>
    public AudioPlayerViewModel? AudioPlayer { get; }

    /// <summary>
    /// Adopt the shown song and bring the panel up to date (metadata, rating/
    /// notes/tags, album art, favorites and the audio player).
    /// </summary>
    public async Task UpdateSelectedSong(Song? song)
    {
        // Skips a reload only when the same song object is reselected with the same file path; a
        // replaced file path on the same song still reloads so album art is read again.
        if (song is not null && song == SelectedSong && song.FilePath == _lastLoadedFilePath)
            return; // unchanged

        // A new selection supersedes any in-flight load.
        _loadCts?.Cancel();
        // The old source is cancelled before disposal so in-flight favorite and art loads see
        // cancellation through their token copies rather than an exception from a disposed source.
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        if (song is null)
        {
            // Clearing the selection drops the art and resets the load path, so selecting the same
            // song again afterwards reloads its cover.
            this.SelectedSong = null;
            AlbumArt?.Dispose();
            AlbumArt = null;
            Error = string.Empty;
            _lastLoadedFilePath = null;
            ShowSongData(null);
            return;
        }

        // SelectedSong must be set before ShowSongData, because the notes and rating setters it
        // triggers check SelectedSong and the loading guard together.
        SelectedSong = song;
        ShowSongData(song);

        // Reset audio player for new song
        if (AudioPlayer != null)
        {
            if (AudioPlayer.IsPlaying)
                AudioPlayer.StopCommand.Execute(null);

            AudioPlayer.SongTitle = $"{song.ArtistName.Value} - {song.Title.Value}";
            AudioPlayer.Duration = song.AudioFileLength?.TotalSeconds ?? 0;
            AudioPlayer.Position = 0;
            AudioPlayer.Progress = 0;
            AudioPlayer.Waveform = null;
        }

        // Sidebar extras: favorites toggle state (Ignition-derived) and
        // album art (read from the song file).
        var favorites = LoadFavoriteStateAsync(song, ct);
        var art = Task.CompletedTask;

        if (song.FilePath != _lastLoadedFilePath)
        {
            // The path is recorded before the art load starts, so a second call for the same file
            // while the first is still loading does not start another load.
            _lastLoadedFilePath = song.FilePath;
            art = LoadAlbumArt(song, ct);
        }

        // Cancellation here means a newer selection took over; that load owns the panel state, so
        // this call ends quietly.
        try { await Task.WhenAll(favorites, art); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Applies a selected song to every loading-affected property — notes and
    /// rating and tags included — without write-back.
    /// </summary>
    private void ShowSongData(Song? song)
    {
        // Every property set below runs its change hook under this flag, so applying a song never
        // writes rating or notes back to the store or sends a change message.
        _loadingSong = true;
        try
        {
            Subtitle = song is null ? string.Empty : BuildSubtitle(song);
            HasUpdate = song is not null && song.UpdateAvailable
                && !string.IsNullOrWhiteSpace(song.LatestIgnitionVersion);
            LocalVersionLabel = song is null ? string.Empty : VersionLabel(LocalVersion(song));
            LatestVersionLabel = song is null ? string.Empty : VersionLabel(song.LatestIgnitionVersion);
            // One timestamp is shared by all cards so their relative last-played texts agree with
            // each other.
            var now = DateTime.Now;
            ArrangementCards = song?.Arrangements
                .Select(a => new ArrangementCard(a, now)).ToList() ?? new List<ArrangementCard>();
            var issues = song?.IssueDetails.Count ?? 0;
            IssuesText = issues switch
            {
                0 => string.Empty,
                1 => "1 issue",
                _ => $"{issues} issues",
            };
            // The user-data store wins when present; without services the song's own value is
            // shown.
            Rating = song is null ? 0 : _userData?.GetRating(song) ?? song.Rating;
            Notes = song is null ? string.Empty : _userData?.GetNotes(song) ?? song.Notes;
            NewTagName = string.Empty;
            RefreshTags(song);

            // Favorite state is reset here and only filled in by LoadFavoriteStateAsync, so a
            // previous song's saved/loved flags never show on the next one.
            CanUseFavorites = false;
            IsSaved = false;
            IsLoved = false;
            IsSaveBusy = false;
            IsLoveBusy = false;
        }
        finally
        {
            // Cleared in finally so an exception from a getter above cannot leave the panel
            // permanently refusing to save edits.
            _loadingSong = false;
        }
    }

    /// <summary>
    /// "Artist · Album · Year", dot-separated — Only for populated bits.
    /// Public for testability.
    /// </summary>
    public static string BuildSubtitle(Song song)
    {
        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(song.ArtistName?.Value)) parts.Add(song.ArtistName.Value);
        if (!string.IsNullOrWhiteSpace(song.AlbumName?.Value)) parts.Add(song.AlbumName.Value);
        // A Year of 0 or less is treated as unknown and left out, e.g. "Artist · Album" with no
        // trailing separator.
        if (song.Year > 0) parts.Add(song.Year.ToString(CultureInfo.InvariantCulture));
        return string.Join(" · ", parts);
    }

    private static string LocalVersion(Song song)
    {
        if (string.IsNullOrWhiteSpace(song.VersionText))
            return song.Version?.ToString("0.##", CultureInfo.InvariantCulture) ?? song.IgnitionVersion;
        // A comma decimal separator is normalised, so "1,2" becomes "1.2".
        return song.VersionText.Trim().Replace(',', '.');
    }

    // "6" -> "v6" (the probe's short form); "v3.14" passes through.
    private static string VersionLabel(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return "?";
        version = version.Trim();
        return version.StartsWith('v') || version.StartsWith('V') ? version : "v" + version;
    }

    [RelayCommand]
    public void SetRating(int stars)
    {
        var song = SelectedSong;
        if (song is null)
            return;

        // Clicking the current star count clears the rating to 0; any other value is clamped to
        // 0‒5, e.g. 7 becomes 5.
        var value = stars == Rating ? 0 : Math.Clamp(stars, 0, 5);
        Rating = value;
        if (_userData is not null)
        {
            _userData.SetRating(song, value);
            // A rating click is a single discrete edit, so it is saved at once rather than batched
            // like notes.
            _userData.ScheduleSave(TimeSpan.Zero);
        }
        else
        {
            song.Rating = value;
        }
        NotifyChanged(song);
    }

    /// <summary>
    /// Rebuild <see cref="Tags"/> (the read-out) and <see cref="AvailableTags"/>
    /// (the picker) from the service. <see cref="TagService.GetUserTagsWithCounts"/>
    /// carries the counts; the picker takes every user tag the song doesn't
    /// have yet.
    /// </summary>
    private void RefreshTags(Song? song)
    {
        Tags.Clear();
        AvailableTags.Clear();
        if (song is not null && _tags is not null)
        {
            // User tags only.
            var own = _tags.GetUserTagNames(song);
            foreach (var tag in own)
                Tags.Add(tag);

            // Case-insensitive so "Rock" on the song hides "rock" in the picker, matching how the
            // read-out treats names.
            var ownSet = own.ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var usage in _tags.GetUserTagsWithCounts())
            {
                if (!ownSet.Contains(usage.Tag.Name))
                    AvailableTags.Add(new TagOption(usage.Tag.Name, usage.SongCount));
            }
        }
        // HasTags is computed from the collection, so it needs an explicit notification after the
        // rebuild.
        OnPropertyChanged(nameof(HasTags));
    }

    [RelayCommand]
    public async Task RemoveTag(string? name)
    {
        var song = SelectedSong;
        if (song is null || _tags is null || string.IsNullOrWhiteSpace(name))
            return;
        var tag = _tags.FindUserTagByName(name);       // user tags only — same scope the read-out shows
        if (tag is null)
            return;
        _tags.RemoveTag(song, tag.Id);
        await CommitTagChangeAsync(song);
    }

    /// <summary>Add an existing tag to this song by name; empty is a no-op.</summary>
    [RelayCommand]
    public async Task AddTag(string? name)
    {
        var song = SelectedSong;
        if (song is null || _tags is null)
            return;
        // Null and whitespace-only names become empty and are ignored, so no blank tag is ever
        // created.
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0)
            return;
        // Unknown names create a bare tag in the default color.
        var tag = _tags.FindUserTagByName(name)
                  ?? _tags.CreateUserTag(name, DefaultTagColor);
        // NewTagName is cleared while the panel is not loading; it has no change hook, so this
        // causes no write-back.
        _tags.AssignTag(song, tag.Id);
        NewTagName = string.Empty;
        await CommitTagChangeAsync(song);
    }

    /// <summary>
    /// The "new tag" box path — <see cref="AddTag"/> creates a bare tag for
    /// an unknown name, so one flow serves both.
    /// </summary>
    [RelayCommand]
    public Task CreateTag() => AddTag(NewTagName);

    /// <summary>
    /// Push a tag change everywhere it is seen: the song's TagsDisplay, the
    /// panel's Tags/AvailableTags (when this song is still selected), plus a
    /// message for anyone else watching the song. Then persist.
    /// </summary>
    private async Task CommitTagChangeAsync(Song song)
    {
        // Callers return early when _tags is null, so the null-forgiving access holds on every
        // path into here.
        _tags!.ApplyTagsDisplayToSong(song);
        // The save can be awaited after the user moved to another song, so the panel only rebuilds
        // its tag lists while this song is still shown.
        if (SelectedSong == song)
            RefreshTags(song);
        NotifyChanged(song);
        // Persisting comes last so the UI and other listeners reflect the change even if the save
        // is slow.
        await _tags.SaveAsync();
    }

    /// <summary>
    /// Report a song's changed LocalTools data — rating, notes, tags. The
    /// guard marks messages this panel sends itself, so Receive ignores
    /// the echo.
    /// </summary>
    private void NotifyChanged(Song song)
    {
        if (_messenger is null)
            return;
        // Send is synchronous, so the flag covers every recipient's handler, including this
        // panel's own Receive.
        _sending = true;
        try { _messenger.Send(new SongUserDataChanged(song)); }
        finally { _sending = false; }
    }

    /// <summary>
    /// The library lets us know a song's LocalTools data changed — resync the
    /// panel if that song is the one on screen.
    /// </summary>
    public void Receive(SongUserDataChanged message)
    {
        // Reference equality is used so only the exact song object on screen is resynced.
        if (_sending || !ReferenceEquals(message.Song, SelectedSong))
            return;
        // Applying the received values must not echo back into the store or re-send, so the
        // loading guard is held.
        _loadingSong = true;
        try
        {
            Rating = _userData?.GetRating(message.Song) ?? message.Song.Rating;
            RefreshTags(message.Song);
        }
        finally
        {
            _loadingSong = false;
        }
    }

    private async Task LoadFavoriteStateAsync(Song song, CancellationToken ct)
    {
        // Favorites stay hidden unless signed in and the song has a positive Ignition id; a null
        // or zero id counts as unknown.
        if (_ignition is null || song.IgnitionId is not > 0 || !_ignition.IsSignedIn)
            return;

        CanUseFavorites = true;
        int id = song.IgnitionId!.Value;
        try
        {
            var ids = await _ignition.GetFavoriteIdsAsync(ct);
            // A result for a song that is no longer selected is dropped, so it cannot mark another
            // song's favorite state.
            if (ids is null || ct.IsCancellationRequested || SelectedSong != song)
                return;
            // Don't clobber a toggle the user started while this was in flight.
            if (!IsSaveBusy)
                IsSaved = ids.Saved.Contains(id);
            if (!IsLoveBusy)
                IsLoved = ids.Loved.Contains(id);
        }
        catch (OperationCanceledException)
        {
            // Song changed — expected.
        }
        catch (Exception ex)
        {
            // A favorites failure only loses the toggle state, so it is logged as a warning and
            // the panel keeps working.
            _logger?.LogWarning("Couldn't load Ignition favorites: " + ex.Message);
        }
    }

    [RelayCommand]
    public Task ToggleSave() => ToggleFavoriteAsync(
        "save",
        () => IsSaved,
        v => IsSaved = v,
        v => IsSaveBusy = v,
        () => IsSaveBusy,
        id => _ignition!.ToggleSaveAsync(id));

    [RelayCommand]
    public Task ToggleLove() => ToggleFavoriteAsync(
        "love",
        () => IsLoved,
        v => IsLoved = v,
        v => IsLoveBusy = v,
        () => IsLoveBusy,
        id => _ignition!.ToggleLoveAsync(id));

    private async Task ToggleFavoriteAsync(
        string what,
        Func<bool> get,
        Action<bool> set,
        Action<bool> setBusy,
        Func<bool> isBusy,
        Func<int, Task<bool?>> toggle)
    {
        var song = SelectedSong;
        // The busy check makes repeated clicks during a pending call no-ops, so one toggle is in
        // flight per kind at a time.
        if (_ignition is null || isBusy() || song is null || song.IgnitionId is not > 0)
            return;

        // The prior value is kept so a failed call can restore it after the optimistic flip.
        bool before = get();
        set(!before); // optimistic
        setBusy(true);
        try
        {
            bool? result = await toggle(song.IgnitionId!.Value);

            // Song changed while the call was in flight — the guarded helper
            // already applied the change to the song it targeted.
            if (SelectedSong != song)
                return;

            // A null result means the service reported failure without throwing; the optimistic
            // state is rolled back.
            if (result is null)
            {
                set(before);
                _logger?.LogError($"Ignition {what} failed for {song.ArtistName.Value} - {song.Title.Value}");
                return;
            }
            set(result.Value);
        }
        catch (Exception ex)
        {
            // Rollback and busy reset only touch the panel while the same song is shown;
            // ShowSongData already reset both flags for a new selection.
            if (SelectedSong == song)
                set(before);
            _logger?.LogError($"Ignition {what} failed for {song.ArtistName.Value} - {song.Title.Value}: {ex.Message}");
        }
        finally
        {
            if (SelectedSong == song)
                setBusy(false);
        }
    }

    [RelayCommand]
    public async Task Repair()
    {
        var song = SelectedSong;
        if (song is not null && RepairRequested is not null)
            await RepairRequested(song);
    }

    [RelayCommand]
    public async Task EditInfo()
    {
        var song = SelectedSong;
        if (song is not null && EditInfoRequested is not null)
            await EditInfoRequested(song);
    }

    [RelayCommand]
    public async Task ViewLyrics()
    {
        var song = SelectedSong;
        if (song is not null && song.HasVocals && ViewLyricsRequested is not null)
            await ViewLyricsRequested(song);
    }

    [RelayCommand]
    public async Task PlayPause()
    {
        if (_audio is null || AudioPlayer is null || SelectedSong is null)
            return;

        // Songs inside song packs have no preview to play.
        var song = SelectedSong;
        var fileName = song.FileName;
        // Song packs and compatibility bundles hold many songs in one file, so no single preview
        // is extracted from them.
        bool isSongsPsarc = fileName.EndsWith("songs.psarc", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith("songs.disabled.psarc", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("rs1compatibility", StringComparison.OrdinalIgnoreCase)
            || Constants.IsSongPackPath(fileName);
        if (isSongsPsarc)
        {
            _logger?.LogWarning("Audio from SongPacks is not available for playback ...");
            return;
        }

        // Pause only when the player is already playing this song's extracted file and that file
        // still exists; otherwise extraction runs again.
        if (AudioPlayer.IsPlaying && AudioPlayer.FilePath == song.AudioFile
            && !string.IsNullOrEmpty(song.AudioFile) && File.Exists(song.AudioFile))
        {
            AudioPlayer.PauseCommand.Execute(null);
            return;
        }

        // Extract the preview audio.
        _logger?.Log(LogLevel.Information, $"Extracting audio for: {song.ArtistName.Value} - {song.Title.Value}");
        IsExtractingAudio = true;
        Error = string.Empty;
        try
        {
            // SetCurrentSong is expected to set song.AudioFile; the check below confirms a file
            // was actually produced.
            await _audio.SetCurrentSong(song);
        }
        catch (Exception ex)
        {
            _logger?.LogError($"Audio extraction failed for {song.Title.Value}: {ex.Message}");
            Error = "Could not play this song: " + ex.Message;
            return;
        }
        finally
        {
            // Cleared in finally so the extracting indicator also turns off after a failure.
            IsExtractingAudio = false;
        }

        if (string.IsNullOrEmpty(song.AudioFile) || !File.Exists(song.AudioFile))
        {
            _logger?.LogWarning($"Audio extraction failed for: {song.Title.Value}");
            return;
        }

        AudioPlayer.SongTitle = $"{song.ArtistName.Value} - {song.Title.Value}";
        AudioPlayer.FilePath = song.AudioFile;
        AudioPlayer.PlayCommand.Execute(null);
    }

    [RelayCommand]
    public void StopPlayback()
    {
        if (AudioPlayer != null)
            AudioPlayer.StopCommand.Execute(null);
    }

    [RelayCommand]
    public async Task ViewOnIgnition()
    {
        if (SelectedSong is null)
            return;

        string url;
        // With no known id, an exact-match lookup is tried once; a found id is stored on the song
        // so later opens skip the lookup.
        if (SelectedSong.IgnitionId is not > 0)
        {
            if (_apiClient is not null)
            {
                try
                {
                    var match = await _apiClient.FindExactCdlcAsync(
                        SelectedSong.ArtistName.Value, SelectedSong.Title.Value, SelectedSong.AlbumName.Value, SelectedSong.PackageAuthor);
                    if (match is not null)
                        SelectedSong.IgnitionId = match.Id;
                }
                catch (Exception ex)
                {
                    _logger?.Log(LogLevel.Warning, "Ignition lookup failed: " + ex.Message);
                }
            }
        }

        // Falls back to a search link by artist and title when no id could be found.
        url = SelectedSong.IgnitionId is > 0
            ? IgnitionLibraryService.CdlcUrl(SelectedSong.IgnitionId!.Value)
            : IgnitionSite.At("https://cdlc-library.example/?search=") +
              Uri.EscapeDataString(SelectedSong.ArtistName.Value + " " + SelectedSong.Title.Value);

        try { ProcessHelper.OpenUrl(url); }
        catch { /* no browser available — nothing useful to do in headless */ }
    }

    /// <summary>
    /// Extracts the album art from the psarc off the UI thread.
    /// </summary>
    private async Task LoadAlbumArt(Song song, CancellationToken ct)
    {
        // Settle: a song change also fires from list hover and typeahead
        // matching, and every load holds the same psarc file open — a
        // selection that was about to be superseded loads nothing. A short
        // settle before opening cuts the churn at its source (the superseded
        // load's finished pixels are already disposed by its cancel branch).
        await Task.Delay(50, ct);
        // This point is only reached after the settle delay, so a superseded load never shows the
        // loading flag or clears the error.
        IsLoading = true;
        Error = string.Empty;

        try
        {
            if (!File.Exists(song.FilePath))
            {
                Error = "Song file not found";
                AlbumArt?.Dispose();
                AlbumArt = null;
                return;
            }

            var bitmap = await Task.Run(async () =>
            {
                // The archive is opened on a worker thread and disposed in finally, so the file
                // handle is released on every path, including cancellation.
                var psarc = PsarcFile.OpenRead(song.FilePath);
                try
                {
                    // Only the 256 cover entry is read; a file without one yields no art and no
                    // error.
                    var covers = psarc.Manifest.FilterFilesWithExtension("256.dds").FirstOrDefault();
                    if (covers == null)
                        return null;

                    await using var stream = await psarc.GetEntryStream(covers);
                    var bmp = ImageExtensions.DdsToAvaloniaBitmap(stream);

                    // Opening can outlive a fast prev/next burst — drop a
                    // superseded bitmap here instead of handing it to a call
                    // that already gave up.
                    if (ct.IsCancellationRequested)
                    {
                        bmp?.Dispose();
                        return null;
                    }
                    return bmp;
                }
                finally { await psarc.DisposeAsync(); }
            }, ct);

            if (ct.IsCancellationRequested)
            {
                // Superseded: this bitmap was never assigned, and the setter
                // (which would have disposed the previous one) never ran.
                bitmap?.Dispose();
                return;
            }

            // The new bitmap is assigned before the old one is disposed, so the view never binds
            // to a disposed image.
            var previous = AlbumArt;
            AlbumArt = bitmap;
            previous?.Dispose();
        }
        catch (OperationCanceledException)
        {
            // Song changed mid-load — nothing to apply.
        }
        catch (Exception ex)
        {
            // On failure the previous cover is dropped so another song's art is not left showing
            // beside the error.
            Error = $"Failed to load art: {ex.Message}";
            AlbumArt?.Dispose();
            AlbumArt = null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    public void Dispose()
    {
        // Unregistering first stops messages from arriving mid-teardown; the load source is then
        // cancelled so pending loads discard their bitmaps.
        _messenger?.UnregisterAll(this);
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        AlbumArt?.Dispose();
        AlbumArt = null;
    }

    /// <summary>
    /// The song's notes. Edits typed into the notes box persist through
    /// <see cref="OnNotesChanged"/>.
    /// </summary>
    [AllowNull]
    [ObservableProperty] private string _notes = string.Empty;

    // Issue count read-out, e.g. "2 issues".
    [ObservableProperty] private string _issuesText = string.Empty;

    private string _lastLoadedFilePath;
    private CancellationTokenSource _loadCts;

    partial void OnNotesChanged(string value)
    {
        // HasNotes depends on Notes, so it is re-notified on every change, including those made
        // while loading.
        OnPropertyChanged(nameof(HasNotes));
        var song = SelectedSong;
        if (_loadingSong || song is null)
            return; // a song change's own note, not an edit

        if (_userData is not null)
        {
            _userData.SetNotes(song, value);
            // Typing changes Notes on each keystroke, so the delay lets several edits share one
            // save.
            _userData.ScheduleSave(NotesSaveDelay); // batch typing into one disk write
        }
        else
        {
            song.Notes = value;
        }
        NotifyChanged(song);
    }

    /// <summary>
    /// Whether the song has notes to show.
    /// </summary>
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);
    public bool HasTags => Tags.Count > 0;

    /// <summary>
    /// Rating is 0‒5.
    /// </summary>
    [ObservableProperty] private int _rating;

    /// <summary>
    /// backing field for the new-tag-name box.
    /// </summary>
    [AllowNull]
    [ObservableProperty] private string _newTagName = string.Empty;
}
