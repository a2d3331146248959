using System.Collections.Generic;
using System.Linq;
using OBVERA.Core.Entities;

namespace OBVERA.LocalTools.PsarcTools
{
    /// <summary>
    /// A single event that went wrong while reading lyrics.
    /// </summary>
    /// <param name="Code">A stable, grep-friendly identifier (<c>no_vocals</c>, <c>note_unsorted</c>,
    /// <c>phrase_unbalanced</c>, ...).</param>
    /// <param name="Message">Human-readable description for the panel.</param>
    /// <param name="TimeMs">Where in the song the event is, when it has one.</param>
    /// <param name="Severity">Reuses the existing <see cref="SongIssueSeverity"/> enum.</param>
    /// <param name="NoteIndex">Index of the affected note, when there is one.</param>
    /// <param name="LineIndex">Index of the lyric line this finding points at; null for findings
    /// without a line.</param>
    public sealed record LyricsFinding(
        string Code,
        string Message,
        int? TimeMs,
        SongIssueSeverity Severity,
        int? NoteIndex = null,
        int? LineIndex = null);

    /// <summary>
    /// One arrangement's lyrics, organised the way a player reads them: the word is a
    /// <see cref="LyricLine"/>, and each syllable of it is a <see cref="LyricSyllable"/>.
    /// </summary>
    /// <remarks>
    /// All coordinates are song milliseconds.
    /// </remarks>
    public sealed class LyricsDocument
    {
        /// <summary>
        /// How long a line stays on screen past its end.
        /// </summary>
        public const int LineHoldMs = 2000;

        /// <summary>
        /// Line indexes ordered by <c>StartMs</c>. Built lazily on the first
        /// <see cref="LineIndexAt"/> call and cached.
        /// </summary>
        private int[] _linesByStart;

        /// <summary>Display label, e.g. "Vocals", "Bass Vocals".</summary>
        public required string Label { get; init; }

        public bool IsJapanese { get; init; }

        public bool UsesCustomFont { get; init; }

        public int? SongLengthMs { get; init; }

        /// <summary>
        /// Every syllable, flattened across the lines.
        /// </summary>
        public required IReadOnlyList<LyricNote> Notes { get; init; }

        /// <summary>
        /// The words, in time order.
        /// </summary>
        public required IReadOnlyList<LyricLine> Lines { get; init; }

        /// <summary>
        /// Outcome of the lyric rules over this document.
        /// </summary>
        public required IReadOnlyList<LyricsFinding> Findings { get; init; }


        /// <summary>
        /// Index of the line that is active at <paramref name="timeMs"/>: the latest one that has
        /// started, as long as the clock is no more than <see cref="LineHoldMs"/> past its end;
        /// otherwise -1.
        /// </summary>
        public int LineIndexAt(int timeMs)
        {
            // Sorted once and reused, which assumes Lines never changes after the first call. Each
            // line's Index is used to look it up in Lines, so Index must equal the line's position
            // there.
            _linesByStart ??= Lines
                .OrderBy(l => l.StartMs)
                .Select(l => l.Index)
                .ToArray();

            // The latest line that has come into force, held up to LineHoldMs past its end.
            int active = -1;
            // Walks the starts in order and stops at the first one after timeMs. With lines
            // starting at 1000, 3000 and 5000, a time of 4000 picks the 3000 line. A line starting
            // exactly at timeMs counts as started.
            foreach (int i in _linesByStart)
            {
                // When starts are equal, OrderBy keeps the original order, so the later entry in
                // Lines wins.
                if (Lines[i].StartMs > timeMs) break;
                active = i;
            }

            // -1 when no line has started yet, and also when Lines is empty.
            if (active < 0) return -1;
            // The line ends at EndMs but is held for LineHoldMs more. With EndMs 4000 it still
            // shows at 6000 and is gone at 6001. Overlapping lines are not merged, since only the
            // latest start counts.
            return timeMs > Lines[active].EndMs + LineHoldMs ? -1 : active;
        }
    }
}
