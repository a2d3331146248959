using System.Linq;
using OBVERA.Core.Entities;
using OBVERA.LocalTools.PsarcTools;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>
/// A display-friendly projection of one <see cref="LyricsFinding"/>, precomputed once so
/// the findings list binds cheap, allocation-free strings instead of re-formatting per render.
/// </summary>
public sealed class LyricsFindingRow
{
    /// <summary>
    /// Detail is built once here, so later changes to the finding's code, severity or time won't
    /// show in it; Message and Severity below read through on every access.
    /// </summary>
    public LyricsFindingRow(LyricsFinding finding)
    {
        // The null-time and empty-code fields are dropped before joining, so no dangling
        // separators appear.
        Finding = finding;
        // Issue code · severity · time (fields omitted when not applicable).
        Detail = string.Join(" · ", new[]
        {
            finding.Code,
            finding.Severity.ToString(),
            finding.TimeMs is { } t ? LyricsReviewer.FormatTime(t) : null,
        }.Where(s => !string.IsNullOrEmpty(s)));
    }

    public LyricsFinding Finding { get; }

    public string Message => Finding.Message;

    public SongIssueSeverity Severity => Finding.Severity;

    /// <summary>Small secondary line: issue code · severity · (optional) time.</summary>
    public string Detail { get; }
}
