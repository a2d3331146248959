namespace OBVERA.Core.Messages;

/// <summary>
/// What happened to files on disk that OBVERA should react to. Published by file watchers so every
/// view can reload on filesystem changes in one shared way instead of each hand-rolling its own.
/// </summary>
public enum ChangeKind
{
    /// <summary>Files changed — refresh the view from disk.</summary>
    Reload,

    /// <summary>File(s) were renamed.</summary>
    Renamed,

    /// <summary>File/folder(s) were deleted.</summary>
    Deleted
}
