// Stand-in for Rocksmith2014.DD's Types (used as a namespace): the generator's settings.
using Microsoft.FSharp.Core;

namespace Rocksmith2014.DD.Types;

/// <summary>How many difficulty levels a phrase gets. Simple: one level per four notes or chords
/// of its hardest content, at most Generator.MaxLevels.</summary>
public sealed class LevelCountGeneration
{
    private LevelCountGeneration() { }

    public int Tag => 0;
    public bool IsSimple => true;
    public static LevelCountGeneration Simple { get; } = new();
}

/// <summary>F#-shaped record. With a PhraseSearchThreshold (a percentage), phrase iterations whose
/// content is at least that similar share one phrase.</summary>
public sealed class GeneratorConfig(FSharpOption<int> phraseSearchThreshold, LevelCountGeneration levelCountGeneration)
{
    public FSharpOption<int> PhraseSearchThreshold { get; } = phraseSearchThreshold;
    public LevelCountGeneration LevelCountGeneration { get; } = levelCountGeneration;
}
