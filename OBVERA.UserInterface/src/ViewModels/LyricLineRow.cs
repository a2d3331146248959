using OBVERA.Core.Entities;
using OBVERA.LocalTools.PsarcTools;
using CommunityToolkit.Mvvm.ComponentModel;


namespace OBVERA.UserInterface.ViewModels;


/// <summary>
/// One lyric line row in the lyrics review dialog. Exposes the underlying line plus the
/// formatted time, blank-flag and text (avoids per-cell converters in the view) and the
/// flattened severity (so cell styles can key off a plain banding property instead of
/// converting back from the group header).
/// <para>
/// Also carries a transient "current" flag the dialog sets while playing, so the grid
/// can highlight the line currently under the playhead.
/// </para>
/// </summary>
public sealed partial class LyricLineRow : ObservableObject
{
    public LyricLineRow(LyricLine line, SongIssueSeverity severity)
    {
        Line = line;
        // Formatted once at construction; the row does not update if the line's start time later
        // changes.
        TimeText = LyricsReviewer.FormatTime(line.StartMs);
        // Whitespace-only text counts as blank and is shown with the placeholder instead.
        IsBlank = string.IsNullOrWhiteSpace(line.Text);
        Text = IsBlank ? "(blank line)" : line.Text;
        Severity = severity;
    }

    public LyricLine Line { get; }
    public string TimeText { get; }
    public bool IsBlank { get; }
    public string Text { get; }
    public SongIssueSeverity Severity { get; }
    /// <summary>
    /// Any severity other than None counts as a finding, so this follows Severity alone.
    /// </summary>
    public bool HasFindings => Severity != SongIssueSeverity.None;

    /// <summary>Whether this line covers the dialog's current playback time.</summary>
    [ObservableProperty]
    private bool isCurrent;
}
