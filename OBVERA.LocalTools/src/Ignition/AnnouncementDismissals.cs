namespace OBVERA.LocalTools.Ignition;

using OBVERA.Core;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Which announcements the user closed, in <see cref="AppSettings.UiState"/>. An announcement stays gone
/// after it is closed even if it is still live on the server - that is what dismissing means. It can be
/// posted again with a fresh id.
/// </summary>
internal sealed class AnnouncementDismissals
{
    internal const string Key = "Announcements.Dismissed";

    private readonly AppSettings _settings;

    public AnnouncementDismissals(AppSettings settings) => _settings = settings;

    private HashSet<int> Read()
    {
        // Stored as a sorted comma-separated list, for example "3,12,40". Blank or unparseable
        // pieces and ids of zero or below are skipped, not treated as errors.
        if (_settings.UiState.TryGetValue(Key, out var raw) && !string.IsNullOrWhiteSpace(raw))
        {
            var ids = new HashSet<int>();
            foreach (var id in raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                                  .Select(s => int.TryParse(s, out var n) ? n : -1)
                                  .Where(id => id > 0))
                ids.Add(id);
            return ids;
        }
        return [];
    }

    private void Write(HashSet<int> ids)
    {
        // An empty set removes the key rather than storing an empty string.
        if (ids.Count == 0)
            _settings.UiState.Remove(Key);
        else
            _settings.UiState[Key] = string.Join(',', ids.Order());

        // Every change persists immediately; Dismiss and KeepOnly call this only when the set
        // actually changed.
        _settings.SaveSettingsToFile();
    }

    /// <summary>
    /// Rereads and parses the settings on every call, so the answer always reflects the latest
    /// write.
    /// </summary>
    public bool IsDismissed(int id) => Read().Contains(id);

    public void Dismiss(int id)
    {
        var ids = Read();
        if (ids.Add(id)) Write(ids);
    }

    /// <summary>Drop the ids of announcements no longer on the server, so the list cannot grow forever.</summary>
    public void KeepOnly(IEnumerable<int> liveIds)
    {
        var live = liveIds.ToHashSet();
        var ids = Read();
        // With an empty liveIds every dismissal is cleared, so an announcement reposted under the
        // same id would show again.
        if (ids.RemoveWhere(id => !live.Contains(id)) > 0)
            Write(ids);
    }
}
