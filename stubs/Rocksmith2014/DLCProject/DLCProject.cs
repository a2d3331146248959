// Stand-in for Rocksmith2014.DLCProject: a song project. Its data lives in the internal fields
// version..tones, which the comparison code in DLCProject.fs.cs reads.
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;

namespace Rocksmith2014.DLCProject;

public sealed class DLCProject
{
    internal string version;
    internal FSharpOption<string> author;
    internal string dlcKey;
    internal SortableString artistName;
    internal FSharpOption<string> japaneseArtistName;
    internal FSharpOption<string> japaneseTitle;
    internal SortableString title;
    internal SortableString albumName;
    internal int year;
    internal string albumArtFile;
    internal AudioFile audioFile;
    internal FSharpOption<TimeSpan> audioFileLength;
    internal AudioFile audioPreviewFile;
    internal FSharpOption<TimeSpan> audioPreviewStartTime;
    internal FSharpOption<short> pitchShift;
    internal FSharpSet<string> ignoredIssues;
    internal FSharpList<Arrangement> arrangements;
    internal FSharpList<Tone> tones;

    public DLCProject(
        string version, FSharpOption<string> author, string dlcKey, SortableString artistName,
        FSharpOption<string> japaneseArtistName, FSharpOption<string> japaneseTitle, SortableString title,
        SortableString albumName, int year, string albumArtFile, AudioFile audioFile,
        FSharpOption<TimeSpan> audioFileLength, AudioFile audioPreviewFile,
        FSharpOption<TimeSpan> audioPreviewStartTime, FSharpOption<short> pitchShift,
        FSharpSet<string> ignoredIssues, FSharpList<Arrangement> arrangements, FSharpList<Tone> tones)
    {
        this.version = version;
        this.author = author;
        this.dlcKey = dlcKey;
        this.artistName = artistName;
        this.japaneseArtistName = japaneseArtistName;
        this.japaneseTitle = japaneseTitle;
        this.title = title;
        this.albumName = albumName;
        this.year = year;
        this.albumArtFile = albumArtFile;
        this.audioFile = audioFile;
        this.audioFileLength = audioFileLength;
        this.audioPreviewFile = audioPreviewFile;
        this.audioPreviewStartTime = audioPreviewStartTime;
        this.pitchShift = pitchShift;
        this.ignoredIssues = ignoredIssues;
        this.arrangements = arrangements;
        this.tones = tones;
    }

    public string Version => version;
    public FSharpOption<string> Author => author;
    public string DLCKey => dlcKey;
    public SortableString ArtistName => artistName;
    public FSharpOption<string> JapaneseArtistName => japaneseArtistName;
    public FSharpOption<string> JapaneseTitle => japaneseTitle;
    public SortableString Title => title;
    public SortableString AlbumName => albumName;
    public int Year => year;
    public string AlbumArtFile => albumArtFile;
    public AudioFile AudioFile => audioFile;
    public FSharpOption<TimeSpan> AudioFileLength => audioFileLength;
    public AudioFile AudioPreviewFile => audioPreviewFile;
    public FSharpOption<TimeSpan> AudioPreviewStartTime => audioPreviewStartTime;
    public FSharpOption<short> PitchShift => pitchShift;
    public FSharpSet<string> IgnoredIssues => ignoredIssues;
    public FSharpList<Arrangement> Arrangements => arrangements;
    public FSharpList<Tone> Tones => tones;
}
