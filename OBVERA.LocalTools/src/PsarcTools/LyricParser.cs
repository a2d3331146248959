using System.Collections.Generic;

namespace OBVERA.LocalTools.PsarcTools;

/// <summary>
/// A single lyric note/syllable.
/// </summary>
/// <param name="Index">Index of the note.</param>
/// <param name="TimeMs">Start time in milliseconds.</param>
/// <param name="LengthMs">Duration in milliseconds.</param>
/// <param name="Lyric">Syllable text.</param>
/// <param name="LineIndex">Which line this note belongs to.</param>
public sealed record LyricNote(
    int Index,
    int TimeMs,
    int LengthMs,
    string Lyric,
    int LineIndex);

/// <summary>
/// A lyric line made up of notes.
/// </summary>
public sealed record LyricLine(
    int Index,
    int StartMs,
    int EndMs,
    string Text,
    IReadOnlyList<int> NoteIndices);
