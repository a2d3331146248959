/*
 * Plays audio preview files through a LibVLC media player and exposes position, duration, a 0–100
 * progress value and a decoded waveform as bindable properties. The constructor builds the engine
 * on a background task, and Play calls the same locked EnsureEngine; once an attempt fails, every
 * later call returns false and playback stays off. Player events arrive on libvlc threads and are
 * posted to the UI thread, where millisecond values become seconds and percentages. Play compares
 * FilePath with _previousSongPath to choose between loading new media, resuming, or restarting.
 * Changing FilePath cancels any pending waveform decode and starts a new one.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Avalonia.Threading;

using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Audio;
using OBVERA.UserInterface.Controls;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using LibVLCSharp.Shared;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>
/// Preview audio player backed by LibVLCSharp.
/// The engine initializes on a background task so app startup doesn't pay the
/// libvlc load cost; a missing engine just disables playback.
/// </summary>
public partial class AudioPlayerViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Serializes EnsureEngine so the background task and a UI-thread Play cannot both build an
    /// engine; a caller arriving mid-build waits here until it finishes.
    /// </summary>
    private readonly Lock _engineLock = new();
    private LibVLC _libVlc = null!;
    private MediaPlayer _mediaPlayer = null!;
    /// <summary>
    /// Set on the first attempt whether it succeeds or fails, so a failed libvlc load is never
    /// retried.
    /// </summary>
    private bool _engineInitAttempted;

    private readonly ILoggingService _logger;
    private readonly WaveformService _waveforms;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeDisplay))]
    private double progress;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeDisplay), nameof(DurationText))]
    private double duration;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimeDisplay), nameof(PositionText))]
    private double position;

    [ObservableProperty]
    private bool isPlaying;

    [ObservableProperty]
    private string songTitle = string.Empty;

    [ObservableProperty]
    private string filePath = string.Empty;

    /// <summary>
    /// Path of the media last handed to the player; Stop and end of stream empty it so the next
    /// Play reloads the file.
    /// </summary>
    private string _previousSongPath = string.Empty;

    [ObservableProperty]
    private float[]? waveform;

    private Media? _currentMedia;
    private CancellationTokenSource? _waveformCts;

    public string TimeDisplay
    {
        get
        {
            TimeSpan pos = TimeSpan.FromSeconds(Position);
            TimeSpan dur = TimeSpan.FromSeconds(Duration);
            // For example Position 75 and Duration 200 give "1:15 / 3:20"; the m specifier shows
            // only the minutes component, so hours are not shown.
            return $"{pos:m\\:ss} / {dur:m\\:ss}";
        }
    }

    public string PositionText => TimeSpan.FromSeconds(Position).ToString(@"m\:ss");

    public string DurationText => TimeSpan.FromSeconds(Duration).ToString(@"m\:ss");

    [RelayCommand]
    public void Play()
    {
        if (!EnsureEngine()) return;

        MediaPlayer player = _mediaPlayer;
        LibVLC engine = _libVlc;
        try
        {
            if (string.IsNullOrEmpty(FilePath) || !System.IO.File.Exists(FilePath))
            {
                _logger?.LogError("Audio file not found: " + FilePath);
                return;
            }

            // A different file: the player is stopped and the old Media disposed before the new
            // one is created and played.
            if (_previousSongPath != FilePath)
            {
                player.Stop();
                _currentMedia?.Dispose();
                _currentMedia = new Media(engine, FilePath);
                player.Play(_currentMedia);
                _previousSongPath = FilePath;
            }
            else if (player.State == VLCState.Paused)
            {
                // Same file while paused resumes from the current position without reloading.
                player.SetPause(false);
            }
            else if (player.State != VLCState.Playing)
            {
                // Same file but stopped or ended, so the media is rebuilt and played from the
                // start.
                _currentMedia?.Dispose();
                _currentMedia = new Media(engine, FilePath);
                player.Play(_currentMedia);
            }

            IsPlaying = true;
        }
        catch (Exception ex)
        {
            _logger?.LogError("Playback failed: " + ex.Message);
        }
    }

    [RelayCommand]
    public void Pause()
    {
        MediaPlayer? player = _mediaPlayer;
        // Null until the engine exists, so Pause and Stop do nothing before initialization or
        // after it failed.
        if (player is null) return;

        if (player.State == VLCState.Playing)
        {
            player.Pause();
            IsPlaying = false;
        }
    }

    [RelayCommand]
    public void Stop()
    {
        MediaPlayer? player = _mediaPlayer;
        if (player is null) return;

        player.Stop();
        Progress = 0;
        Position = 0;
        IsPlaying = false;
        // Clearing the path makes the next Play take the reload branch rather than resume.
        _previousSongPath = string.Empty;
    }

    public void Seek(double percent)
    {
        MediaPlayer? player = _mediaPlayer;
        if (player is null || player.Length <= 0) return;

        // Percent is a share of the length in milliseconds; 25 on a 200000 ms track sets Time to
        // 50000.
        player.Time = (long)(player.Length * (percent / 100.0));
    }

    /// <summary>Applies an arrow-key <see cref="SeekCommand"/> (delta clamped to bounds).</summary>
    public void Seek(SeekCommand command)
    {
        if (!command.IsRelative)
        {
            // An absolute command's Value is handled as a percentage by the overload above.
            Seek(command.Value);
            return;
        }

        MediaPlayer? player = _mediaPlayer;
        if (player is null || player.Length <= 0) return;

        // The target comes from SeekKeys.StepTargetMs given the current time, the length and the
        // step.
        player.Time = SeekKeys.StepTargetMs(player.Time, player.Length, command.Value);
    }

    /// <summary>
    /// Non-blocking engine bootstrap: libvlc initialization and MediaPlayer
    /// construction take a few hundred milliseconds of native work, so it runs
    /// on a background task — Play and the position updates marshal to the UI
    /// thread themselves once the engine exists.
    /// </summary>
    public AudioPlayerViewModel(ILoggingService logger, WaveformService waveforms)
    {
        _logger = logger;
        _waveforms = waveforms;
        // The result is discarded; failures are logged inside EnsureEngine and leave the attempt
        // flag set.
        _ = Task.Run(() => EnsureEngine());
    }

    private bool EnsureEngine()
    {
        using (_engineLock.EnterScope())
        {
            // A non-null player is the success marker, because the fields are assigned only after
            // every handler is attached.
            if (_mediaPlayer is not null) return true;
            if (_engineInitAttempted) return false;
            _engineInitAttempted = true;

            try
            {
                var sw = Stopwatch.StartNew();
                LibVLCSharp.Shared.Core.Initialize();
                // No-video keeps the UI thread free of render-window work.
                var libVlc = new LibVLC("--no-video");

                // MediaPlayer fires events from libvlc worker threads, so all
                // handlers hop to the UI thread.
                var player = new MediaPlayer(libVlc);
                player.LengthChanged += (_, _) => Dispatcher.UIThread.Post(
                    () => Duration = player.Length / 1000.0);
                player.PositionChanged += (_, _) => Dispatcher.UIThread.Post(UpdateProgress);
                // At end of stream the path is cleared, so the next Play stops and loads fresh
                // media from the beginning.
                player.EndReached += (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    IsPlaying = false;
                    Progress = 100;
                    _previousSongPath = string.Empty;
                });

                _libVlc = libVlc;
                _mediaPlayer = player;
                _logger?.Log($"Audio engine ready in {sw.ElapsedMilliseconds} ms (background)");
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError("Audio engine unavailable (LibVLC init failed): " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Starts no engine and leaves the logger and waveform service null; the null checks on _logger
    /// and _waveforms cover this instance.
    /// </summary>
    public AudioPlayerViewModel() { }

    private void UpdateProgress()
    {
        if (_mediaPlayer is null) return;
        // Skipped while the length is still zero, which also avoids dividing by zero.
        if (_mediaPlayer.Length > 0)
        {
            // For example Time 30000 of Length 120000 gives Progress 25, Position 30 and Duration
            // 120.
            Progress = (double)_mediaPlayer.Time / _mediaPlayer.Length * 100;
            Position = _mediaPlayer.Time / 1000.0;
            Duration = _mediaPlayer.Length / 1000.0;
        }
    }

    partial void OnFilePathChanged(string value)
    {
        Waveform = null;
        // The old source is cancelled before the new one is stored, so a decode still running for
        // the previous path stops publishing.
        CancellationTokenSource? previous = _waveformCts;
        previous?.Cancel();

        var cts = new CancellationTokenSource();
        _waveformCts = cts;
        previous?.Dispose();

        // A fresh source is stored even when nothing loads, so the next path change always has one
        // to cancel.
        if (_waveforms is null || string.IsNullOrEmpty(value))
        {
            return;
        }

        _ = LoadWaveformAsync(value, cts.Token);
    }

    private async Task LoadWaveformAsync(string path, CancellationToken ct)
    {
        try
        {
            float[]? peaks = await _waveforms.GetPeaksAsync(path, ct);
            // Null peaks or cancellation leaves Waveform at the null set when the path changed.
            if (peaks is null || ct.IsCancellationRequested) return;

            // FilePath may already have moved on by the time decoding finishes;
            // only publish if the player is still showing this path.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again on the UI thread because FilePath can change between the await
                // above and this callback.
                if (!ct.IsCancellationRequested && FilePath == path)
                {
                    Waveform = peaks;
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer file path; nothing to show.
        }
        catch (Exception ex)
        {
            _logger?.LogError("Waveform load failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        // Pending waveform work is cancelled before the player resources go.
        _waveformCts?.Cancel();
        _waveformCts?.Dispose();
        _waveformCts = null;

        _currentMedia?.Dispose();
        _currentMedia = null;

        if (_mediaPlayer is not null)
        {
            _mediaPlayer.Stop();
            _mediaPlayer.Dispose();
        }

        // The engine is disposed last because the player and media were created from it.
        _libVlc?.Dispose();
    }
}
