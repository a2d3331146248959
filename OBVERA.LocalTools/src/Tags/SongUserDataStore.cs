using System.Text.Json;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Tags;

/// <summary>
/// The user's own rating and notes per song, kept in a JSON file in the work folder. Edits stay in
/// memory until a scheduled save (or FlushAsync) writes them.
/// </summary>
public class SongUserDataStore
{
    /// <summary>How long edits wait before they are written, so typing makes one write.</summary>
    public static TimeSpan DefaultSaveDelay { get; } = TimeSpan.FromSeconds(1.5);

    private readonly ILoggingService _logger;
    private readonly string _path;
    private readonly Lock _lock = new();
    private Dictionary<string, SongUserData> _entries = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _pendingSave;

    /// <param name="pathOverride">The file to use instead of songUserData.json in the work folder.</param>
    public SongUserDataStore(ILoggingService logger, string? pathOverride)
    {
        _logger = logger;
        _path = pathOverride ?? Path.Combine(Constants.WorkFolder, "songUserData.json");
    }

    /// <summary>True while edits wait for their scheduled save.</summary>
    public bool HasPendingSave
    {
        get { lock (_lock) return _pendingSave != null; }
    }

    /// <summary>
    /// The key a song's data is stored under: its file name, with the disabled marker taken out, so
    /// the data follows the file when it is moved to another folder or disabled, and every row read
    /// from one pack file shares it.
    /// </summary>
    public static string KeyFor(Song song) =>
        Path.GetFileName(song.FilePath).Replace(".disabled.", ".", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the file, replacing what is in memory. A missing or unreadable file leaves it as it is.</summary>
    public async Task LoadAsync()
    {
        try
        {
            if (!File.Exists(_path))
                return;
            await using var stream = File.OpenRead(_path);
            var loaded = await JsonSerializer.DeserializeAsync<Dictionary<string, SongUserData>>(stream);
            if (loaded == null)
                return;
            lock (_lock)
                _entries = new Dictionary<string, SongUserData>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $"Failed to load song ratings and notes: {ex.Message}");
        }
    }

    public int GetRating(Song song)
    {
        lock (_lock)
            return _entries.TryGetValue(KeyFor(song), out var data) ? data.Rating : 0;
    }

    public void SetRating(Song song, int rating)
    {
        lock (_lock)
            Update(song, data => data.Rating = rating);
        song.Rating = rating;
    }

    public string GetNotes(Song song)
    {
        lock (_lock)
            return _entries.TryGetValue(KeyFor(song), out var data) ? data.Notes : string.Empty;
    }

    public void SetNotes(Song song, string notes)
    {
        lock (_lock)
            Update(song, data => data.Notes = notes ?? string.Empty);
        song.Notes = notes ?? string.Empty;
    }

    /// <summary>Puts the stored rating and notes on the song.</summary>
    public void ApplyToSong(Song song)
    {
        song.Rating = GetRating(song);
        song.Notes = GetNotes(song);
    }

    public void ScheduleSave() => ScheduleSave(DefaultSaveDelay);

    /// <summary>Writes the edits after the delay; a later call restarts the wait.</summary>
    public void ScheduleSave(TimeSpan delay)
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            _pendingSave?.Cancel();
            _pendingSave = cts = new CancellationTokenSource();
        }

        _ = SaveAfterAsync(delay, cts);
    }

    /// <summary>Writes any edits waiting for their scheduled save now.</summary>
    public Task FlushAsync()
    {
        lock (_lock)
        {
            if (_pendingSave == null)
                return Task.CompletedTask;
            _pendingSave.Cancel();
            _pendingSave = null;
        }

        return SaveAsync();
    }

    private async Task SaveAfterAsync(TimeSpan delay, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(delay, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (_lock)
        {
            // A newer schedule or a flush took over.
            if (_pendingSave != cts)
                return;
            _pendingSave = null;
        }

        await SaveAsync();
    }

    private async Task SaveAsync()
    {
        string json;
        lock (_lock)
            json = JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true });

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside the file first, so a failed write never leaves half a file behind.
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, json);
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Warning, $"Failed to save song ratings and notes: {ex.Message}");
        }
    }

    /// <summary>Changes the song's entry; an entry left with no rating and no notes is dropped.</summary>
    private void Update(Song song, Action<SongUserData> change)
    {
        var key = KeyFor(song);
        if (!_entries.TryGetValue(key, out var data))
            _entries[key] = data = new SongUserData();
        change(data);
        if (data.Rating == 0 && data.Notes.Length == 0)
            _entries.Remove(key);
    }

    private sealed class SongUserData
    {
        public int Rating { get; set; }
        public string Notes { get; set; } = string.Empty;
    }
}
