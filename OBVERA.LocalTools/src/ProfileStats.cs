/*
 * Plain data shapes for a discovered profile, its aggregate play statistics and per-song
 * statistics, with one derived display string that JSON serialization skips.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBVERA.LocalTools
{
    public record DiscoveredProfile(
        string SteamUserId,
        string ProfileDir,
        string PlayerName,
        string PrfldbPath);

    public class ProfileStats
    {
        // Top-level stats
        public int SongsPlayedCount { get; set; }
        public int SongsLeadPlayedCount { get; set; }
        public int SongsBassPlayedCount { get; set; }
        public int DLCPlayedCount { get; set; }
        public int NumSongsMastered { get; set; }
        public int SessionCnt { get; set; }

        public double TimePlayedAndLesson { get; set; }

        // Ratings
        public double RhythmSkillRating { get; set; }
        public double BassSkillRating { get; set; }
        public double SoloRating { get; set; }
        public double DiversityRating { get; set; }

        // Helper for UI formatting
        [JsonIgnore]
        public string PlayTimeFormatted
        {
            get
            {
                // The stored total is read as seconds; a NaN or out-of-range value makes
                // TimeSpan.FromSeconds throw.
                var ts = TimeSpan.FromSeconds(TimePlayedAndLesson);
                // For 3725 seconds, TotalHours is about 1.03, giving "1h 2m" with seconds dropped;
                // for 125 seconds, this is false, giving "2m 5s".
                if (ts.TotalHours >= 1)
                    return $"{(int)ts.TotalHours}h {ts.Minutes}m";
                return $"{ts.Minutes}m {ts.Seconds}s";
            }
        }
    }

    public record ProfileSongStats
    {
        /// <summary>
        /// Defaults to empty, so it is never null unless set that way.
        /// </summary>
        public string PersistentId { get; init; } = string.Empty;
        public int PlayCount { get; init; }
        /// <summary>
        /// Nullable, so "no value" stays distinct from zero.
        /// </summary>
        public double? MasteryPeak { get; init; }
        public DateTime? LastPlayed { get; init; }
        public double? ScoreAttackHighScore { get; init; }
        public int ScoreAttackPlayCount { get; init; }
    }
}
