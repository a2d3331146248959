namespace OBVERA.Core.Messages;

// Shell and module coordination messages. Modules communicate through these
// messages rather than by referencing each other.

public sealed class SongsRescanRequested
{
    /// <summary>Tag identifying the requesting module or shell path (diagnostics).</summary>
    public required string Source { get; init; }
}

/// <summary>
/// Broadcast after a module changes songs, so other modules refresh without referencing it.
/// </summary>
public sealed class SongsChanged
{
    /// <summary>Tag identifying the module that changed the songs.</summary>
    public required string Source { get; init; }

    /// <summary>Whether a rescan is needed or metadata changed in place.</summary>
    public ChangeKind Kind { get; init; }
}

/// <summary>
/// Carries no data; receivers reload plugin configuration themselves.
/// </summary>
public sealed class PluginConfigChanged;

public sealed class ReturnToLoginRequested;

public sealed class RestartRequested;

/// <summary>
/// Paths are passed as given; an empty list is not rejected here.
/// </summary>
public sealed record SelectSongsRequested(IReadOnlyList<string> FilePaths);

public sealed record AddSongsToSetlistRequested(IReadOnlyList<string> FilePaths);

public sealed record NavigateToPluginRequested(string Label);

/// <summary>A user-facing status message for the shell.</summary>
public sealed record StatusMessageRequested(string Text, bool IsError = false);

/// <summary>
/// Asks the application shell to run its update check and lets the sender wait until
/// that check has finished. The sender must not block the UI thread while awaiting
/// Completion.
/// </summary>
public sealed class CheckForUpdatesRequested
{
    /// <summary>
    /// Continuations run asynchronously so awaiting senders never resume inside the shell's
    /// Complete call.
    /// </summary>
    private readonly TaskCompletionSource _done =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes when the update check has finished.</summary>
    public Task Completion => _done.Task;

    /// <summary>
    /// TrySetResult makes repeated Complete calls harmless; only the first one completes the task.
    /// </summary>
    public void Complete() => _done.TrySetResult();
}

/// <summary>
/// A version's user state changed in memory (e.g. marked Played).
/// This is not a rescan.
/// </summary>
public sealed record SongUserDataChanged(OBVERA.Core.Entities.Song Song);
