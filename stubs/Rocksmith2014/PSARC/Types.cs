// Stand-in for the Rocksmith2014.PSARC library: the entry, edit option and edit mode types
// that PSARC.Edit takes.
namespace Rocksmith2014.PSARC;

/// <summary>An archive entry: its name in the archive and its data.</summary>
public sealed class NamedEntry
{
    public NamedEntry(string name, Stream data)
    {
        Name = name;
        Data = data;
    }

    public string Name { get; }

    public Stream Data { get; }
}

/// <summary>How an archive is edited.</summary>
public sealed class EditMode
{
    private EditMode()
    {
    }

    /// <summary>Every entry is read into memory, edited, and the archive is written anew.</summary>
    public static EditMode InMemory { get; } = new();

    public bool IsInMemory => true;
}

/// <summary>Options for <see cref="PSARC.Edit"/>.</summary>
public sealed class EditOptions
{
    /// <param name="mode">How the archive is edited.</param>
    /// <param name="modifyOnlyChangedEntries">When true, an entry handed back with the same data
    /// stream it was read with keeps its stored blocks as they are instead of being compressed
    /// again.</param>
    public EditOptions(EditMode mode, bool modifyOnlyChangedEntries)
    {
        Mode = mode;
        ModifyOnlyChangedEntries = modifyOnlyChangedEntries;
    }

    public EditMode Mode { get; }

    public bool ModifyOnlyChangedEntries { get; }
}
