using OBVERA.Core.Entities;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>
/// A named severity filter for the findings list. An entry with a null <see cref="Severity"/>
/// means "all findings".
/// </summary>
public sealed record LyricsFindingFilter(string Label, SongIssueSeverity? Severity);
