// Stand-in for Rocksmith2014.DLCProject: a song project. Its data lives in the internal fields
// nl..od, which the comparison code in DLCProject.fs.cs reads.
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;

namespace Rocksmith2014.DLCProject;

public sealed class DLCProject
{
    internal string nl;
    internal FSharpOption<string> nm;
    internal string nn;
    internal SortableString no;
    internal FSharpOption<string> np;
    internal FSharpOption<string> nq;
    internal SortableString nr;
    internal SortableString nt;
    internal int nu;
    internal string nv;
    internal AudioFile nw;
    internal FSharpOption<TimeSpan> nx;
    internal AudioFile ny;
    internal FSharpOption<TimeSpan> nz;
    internal FSharpOption<short> oa;
    internal FSharpSet<string> ob;
    internal FSharpList<Arrangement> oc;
    internal FSharpList<Tone> od;

    public DLCProject(
        string version, FSharpOption<string> author, string dlcKey, SortableString artistName,
        FSharpOption<string> japaneseArtistName, FSharpOption<string> japaneseTitle, SortableString title,
        SortableString albumName, int year, string albumArtFile, AudioFile audioFile,
        FSharpOption<TimeSpan> audioFileLength, AudioFile audioPreviewFile,
        FSharpOption<TimeSpan> audioPreviewStartTime, FSharpOption<short> pitchShift,
        FSharpSet<string> ignoredIssues, FSharpList<Arrangement> arrangements, FSharpList<Tone> tones)
    {
        nl = version;
        nm = author;
        nn = dlcKey;
        no = artistName;
        np = japaneseArtistName;
        nq = japaneseTitle;
        nr = title;
        nt = albumName;
        nu = year;
        nv = albumArtFile;
        nw = audioFile;
        nx = audioFileLength;
        ny = audioPreviewFile;
        nz = audioPreviewStartTime;
        oa = pitchShift;
        ob = ignoredIssues;
        oc = arrangements;
        od = tones;
    }

    public string Version => nl;
    public FSharpOption<string> Author => nm;
    public string DLCKey => nn;
    public SortableString ArtistName => no;
    public FSharpOption<string> JapaneseArtistName => np;
    public FSharpOption<string> JapaneseTitle => nq;
    public SortableString Title => nr;
    public SortableString AlbumName => nt;
    public int Year => nu;
    public string AlbumArtFile => nv;
    public AudioFile AudioFile => nw;
    public FSharpOption<TimeSpan> AudioFileLength => nx;
    public AudioFile AudioPreviewFile => ny;
    public FSharpOption<TimeSpan> AudioPreviewStartTime => nz;
    public FSharpOption<short> PitchShift => oa;
    public FSharpSet<string> IgnoredIssues => ob;
    public FSharpList<Arrangement> Arrangements => oc;
    public FSharpList<Tone> Tones => od;
}
