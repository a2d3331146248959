// Stand-in for Rocksmith2014.Common.Manifest: the attributes of one manifest entry, named as in the
// manifest JSON. Properties this type does not name are kept as they were read.
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.FSharp.Core;

namespace Rocksmith2014.Common.Manifest;

public sealed class Attributes
{
    public string AlbumName { get; set; }
    public string AlbumNameSort { get; set; }
    public string ArtistName { get; set; }
    public string ArtistNameSort { get; set; }
    public string SongName { get; set; }
    public string SongNameSort { get; set; }
    public string ArrangementName { get; set; }
    public string PersistentID { get; set; }
    public string DLCKey { get; set; }
    public string JapaneseSongName { get; set; }

    public int? SongYear { get; set; }
    public int? MaxPhraseDifficulty { get; set; }
    public int? SongPartition { get; set; }
    public int? TargetScore { get; set; }
    public int? MasterID_PS3 { get; set; }
    public int? MasterID_XBox360 { get; set; }
    public int MasterID_RDV { get; set; }
    public bool? JapaneseVocal { get; set; }

    public double? CapoFret { get; set; }
    public double? CentOffset { get; set; }
    public double? EasyMastery { get; set; }
    public double? MediumMastery { get; set; }
    public double? SongDiffEasy { get; set; }
    public double? SongDiffMed { get; set; }
    public double? SongDiffHard { get; set; }
    public double? SongDifficulty { get; set; }
    public double? DNA_Chords { get; set; }
    public double? DNA_Riffs { get; set; }
    public double? DNA_Solo { get; set; }

    public float? NotesEasy { get; set; }
    public float? NotesMedium { get; set; }
    public float? NotesHard { get; set; }
    public float? Score_MaxNotes { get; set; }
    public float? Score_PNV { get; set; }
    public float? SongAverageTempo { get; set; }
    public float? SongLength { get; set; }
    public float? SongVolume { get; set; }
    public float? PreviewVolume { get; set; }

    public float[] DynamicVisualDensity { get; set; }
    public Phrase[] Phrases { get; set; }
    public PhraseIteration[] PhraseIterations { get; set; }
    public ToneDto[] Tones { get; set; }
    public FSharpOption<ArrangementProperties> ArrangementProperties { get; set; }
    public FSharpOption<Tuning> Tuning { get; set; }

    [JsonExtensionData, JsonInclude]
    internal Dictionary<string, JsonElement> Other { get; set; }
}
