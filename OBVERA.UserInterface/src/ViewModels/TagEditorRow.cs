using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>
/// One row of the tag editor list: a catalog tag with its usage count and the
/// editor's checkbox state. The tri-state <see cref="IsChecked"/> (checked / unchecked /
/// indeterminate) shows whether none, all or only some of the selected files have the tag.
/// </summary>
public partial class TagEditorRow : ObservableObject
{
    /// <summary>Stable id for catalog entries; null for a row added this session.</summary>
    public string? Id { get; init; }
    public int SongCount { get; init; }

    /// <summary>
    /// The checkbox state as shown when the editor opened.
    /// </summary>
    public bool? OriginalChecked { get; init; }
    /// <summary>
    /// Only rows that opened indeterminate (some but not all files had the tag) allow cycling back
    /// to the indeterminate state.
    /// </summary>
    public bool IsThreeState => OriginalChecked is null;
    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private bool? isChecked;

    /// <summary>
    /// Example: a SongCount of 1234 gives "1,234 songs" under an invariant or en-US culture, since
    /// N0 adds group separators.
    /// </summary>
    public string CountText => Id is null
        ? "new"
        : SongCount == 1 ? "1 song" : $"{SongCount:N0} songs";

    public bool IsNew => Id is null;

    /// <summary>True when the name was edited since load; always false for new rows.</summary>
    public bool IsRenamed => !IsNew && !string.Equals(Name.Trim(), OriginalName, StringComparison.Ordinal);

    public string OriginalName { get; init; } = string.Empty;
}
