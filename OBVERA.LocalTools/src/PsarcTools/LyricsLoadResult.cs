using System.Collections.Generic;

namespace OBVERA.LocalTools.PsarcTools
{
    /// <summary>
    /// Whether lyrics were found and readable in a loaded song.
    /// </summary>
    public enum LyricsLoadStatus
    {
        /// <summary>Located one or more vocals documents and read them.</summary>
        Loaded,

        /// <summary>The song has no lyrics.</summary>
        NoVocals,

        /// <summary>Lyric data exists but could not be read.</summary>
        Unreadable
    }

    /// <summary>Outcome of reading the lyrics of a song.</summary>
    /// <param name="Status">Whether lyrics were found and read.</param>
    /// <param name="Documents">The readable vocals documents; empty unless
    /// <paramref name="Status"/> is <see cref="LyricsLoadStatus.Loaded"/>.</param>
    /// <param name="Message">The reason for a non-<see cref="LyricsLoadStatus.Loaded"/> status, else null.</param>
    public sealed record LyricsLoadResult(
        LyricsLoadStatus Status,
        IReadOnlyList<LyricsDocument> Documents,
        string Message)
    {
        /// <summary>
        /// Message is null only for Loaded. Callers can show Message whenever Status is not Loaded.
        /// </summary>
        public static LyricsLoadResult Loaded(IReadOnlyList<LyricsDocument> documents) =>
            new(LyricsLoadStatus.Loaded, documents, null);

        /// <summary>
        /// Documents is an empty array rather than null, so callers can enumerate it without
        /// checking the status first.
        /// </summary>
        public static LyricsLoadResult NoVocals(string message) =>
            new(LyricsLoadStatus.NoVocals, System.Array.Empty<LyricsDocument>(), message);

        /// <summary>
        /// This status means lyric data was present but could not be read, unlike NoVocals.
        /// Documents is empty here too.
        /// </summary>
        public static LyricsLoadResult Unreadable(string message) =>
            new(LyricsLoadStatus.Unreadable, System.Array.Empty<LyricsDocument>(), message);
    }
}
