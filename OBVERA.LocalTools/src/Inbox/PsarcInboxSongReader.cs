using OBVERA.Core.Entities;
using OBVERA.LocalTools.PsarcTools;

namespace OBVERA.LocalTools.Inbox;

/// <summary>Reads the songs of a download.</summary>
public interface IInboxSongReader
{
    /// <summary>The songs in the package; null when it can't be read.</summary>
    Task<List<Song>?> ReadSongsAsync(string path, CancellationToken ct);
}

public sealed class PsarcInboxSongReader(PsarcExplorer explorer) : IInboxSongReader
{
    public Task<List<Song>?> ReadSongsAsync(string path, CancellationToken ct) => explorer.ParseFile(path);
}
