// Stand-in for Rocksmith2014.Common.Manifest: the manifest JSON of a song package (one file per
// arrangement, plus the header), its entries, and reading and creating it.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.FSharp.Collections;

namespace Rocksmith2014.Common.Manifest;

/// <summary>
/// A manifest. Plain System.Text.Json reads and writes it in the game's JSON form through
/// <see cref="ManifestJsonConverter"/>; null values are left out when written.
/// </summary>
[JsonConverter(typeof(ManifestJsonConverter))]
public sealed class Manifest
{
    internal FSharpMap<string, AttributesContainer> entries;
    internal string modelName;
    internal int? iterationVersion;
    internal string insertRoot;

    public Manifest(FSharpMap<string, AttributesContainer> entries, string modelName, int? iterationVersion, string insertRoot)
    {
        this.entries = entries;
        this.modelName = modelName;
        this.iterationVersion = iterationVersion;
        this.insertRoot = insertRoot;
    }

    /// <summary>The entries by id (the persistent id of the arrangement).</summary>
    public FSharpMap<string, AttributesContainer> Entries => entries;

    public string ModelName => modelName;

    public int? IterationVersion => iterationVersion;

    public string InsertRoot => insertRoot;
}

public sealed class AttributesContainer
{
    public AttributesContainer(Attributes attributes) => Attributes = attributes;

    public Attributes Attributes { get; }
}

public static class ManifestModule
{
    /// <summary>Reads a manifest from JSON at the stream's position. Completes synchronously.</summary>
    public static ValueTask<Manifest> fromJsonStream(Stream stream) =>
        new(JsonSerializer.Deserialize<Manifest>(stream)
            ?? throw new JsonException("The manifest JSON is null."));

    /// <summary>Wraps the attributes of one arrangement in a song manifest keyed by its persistent id.</summary>
    public static Manifest create(Attributes attributes) =>
        new(MapModule.OfSeq([Tuple.Create(attributes.PersistentID ?? "", new AttributesContainer(attributes))]),
            "RSEnumerable_Song", 2, "Static.Songs.Entries");
}
