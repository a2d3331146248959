using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using System;

namespace OBVERA.Plugins.SongManager
{
    /// <summary>The library's one idea of when a song wants someone's eyes.</summary>
    internal static class SongAttention
    {
        /// <summary>Asks the Support report cache whether a song has a report on it waiting. With no
        /// report cache wired it stays false.</summary>
        public static Func<Song, bool> IsReported { get; set; } = _ => false;

        /// <summary>Whether a row wants somebody watching: a quality issue it is in, or a report filed
        /// against it.</summary>
        public static bool NeedsAttention(Song song) =>
            SongFilterPredicates.HasIssues(song) || IsReported(song);
    }
}
