// Stand-in for Rocksmith2014.Common.Manifest: the tuning, phrase, phrase iteration and tone records
// of a manifest entry, named as in the manifest JSON.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rocksmith2014.Common.Manifest;

/// <summary>The offset in semitones from E standard of each of the six strings, lowest first.</summary>
public sealed class Tuning
{
    public Tuning(short string0, short string1, short string2, short string3, short string4, short string5)
    {
        this.string0 = string0;
        this.string1 = string1;
        this.string2 = string2;
        this.string3 = string3;
        this.string4 = string4;
        this.string5 = string5;
    }

    public short string0 { get; }
    public short string1 { get; }
    public short string2 { get; }
    public short string3 { get; }
    public short string4 { get; }
    public short string5 { get; }

    /// <summary>Takes the first six offsets; missing strings are 0.</summary>
    public static Tuning FromArray(short[] strings)
    {
        short At(int i) => i < strings.Length ? strings[i] : (short)0;
        return new Tuning(At(0), At(1), At(2), At(3), At(4), At(5));
    }

    public short[] ToArray() => [string0, string1, string2, string3, string4, string5];
}

public sealed class Phrase
{
    public Phrase(sbyte maxDifficulty, string name, int iterationCount)
    {
        MaxDifficulty = maxDifficulty;
        Name = name;
        IterationCount = iterationCount;
    }

    public sbyte MaxDifficulty { get; }
    public string Name { get; }
    public int IterationCount { get; }
}

public sealed class PhraseIteration
{
    public PhraseIteration(int phraseIndex, int maxDifficulty, string name, float startTime, float endTime)
    {
        PhraseIndex = phraseIndex;
        MaxDifficulty = maxDifficulty;
        Name = name;
        StartTime = startTime;
        EndTime = endTime;
    }

    public int PhraseIndex { get; }
    public int MaxDifficulty { get; }
    public string Name { get; }
    public float StartTime { get; }
    public float EndTime { get; }
}

/// <summary>A tone as the manifest JSON holds it. Properties this type does not name are kept as
/// they were read.</summary>
public sealed class ToneDto
{
    public string Volume { get; set; }
    public string MacVolume { get; set; }

    [JsonExtensionData, JsonInclude]
    internal Dictionary<string, JsonElement> Other { get; set; }
}

/// <summary>A tone of a project: its key, name and volume in dB.</summary>
public sealed class Tone
{
    public Tone(string key, string name, double volume)
    {
        Key = key;
        Name = name;
        Volume = volume;
    }

    public string Key { get; }
    public string Name { get; }
    public double Volume { get; }
}
