using OBVERA.Core.Entities;
using OBVERA.Core.Exceptions;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools;

/// <summary>
/// Writes song lists (Favorites / Deja Vu / Arrangements Played) into a Rocksmith profile.
///
/// <para>Song list writes refuse while the game is running, back the profile up first,
/// and treat a game launch detected during the save as a refusal too.</para>
/// </summary>
public class ProfileSongListWriter
{
    private readonly ProfileService _profiles;
    private readonly ILoggingService _logger;

    public ProfileSongListWriter(ProfileService profiles, ILoggingService logger)
    {
        _profiles = profiles;
        _logger = logger;

        // Test seams: unit tests substitute these rather than going through the real profile
        // path. Defaults delegate to the shared ProfileService.
        IsGameRunning = () => profiles.IsGameRunning();
        Backup = profiles.BackupProfile;
        Load = profiles.LoadProfileAsync;
        Save = profiles.SaveProfileAsync;
    }

    internal Func<bool> IsGameRunning { get; set; }
    internal Func<string, string?> Backup { get; set; }
    internal Func<string, Task<ProfileData?>> Load { get; set; }
    internal Func<string, ProfileData, Task<bool>> Save { get; set; }

    /// <summary>Replace a profile playlist list in place with the distinct song keys given.</summary>
    public async Task<SongListWriteResult> WriteAsync(string profilePath, ProfileListType list,
        IReadOnlyList<string> songKeys)
    {
        // The running check comes first, so a refusal never leaves a backup or touches the profile
        // at all.
        if (IsGameRunning())
            return SongListWriteResult.GameRunning;

        // Back up before handing the file over — nothing is written to it until every
        // precondition below has passed (load + set run on memory only).
        if (string.IsNullOrEmpty(Backup(profilePath)))
        {
            _logger.Log(LogLevel.Warning,
                "Song list not written: couldn't back up the profile first.");
            return SongListWriteResult.BackupFailed;
        }

        var profile = await Load(profilePath);
        if (profile?.RawJson is null)
            return SongListWriteResult.ReadFailed;

        // Keys that differ only in letter case count as duplicates, and the first spelling of each
        // one is kept.
        _profiles.SetList(profile, list,
            songKeys.Distinct(StringComparer.OrdinalIgnoreCase).ToList());

        try
        {
            if (!await Save(profilePath, profile))
                return SongListWriteResult.SaveFailed;
        }
        catch (RocksmithRunningException)
        {
            return SongListWriteResult.GameRunning;
        }

        // The logged count is the number of keys passed in, before duplicates were removed.
        _logger.Log(LogLevel.Information,
            $"Wrote {songKeys.Count} song(s) to {list} in {Path.GetFileName(profilePath)}");
        return SongListWriteResult.Succeeded;
    }
}
