using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;

namespace OBVERA.Core.Entities;

/// <summary>
/// One song of one package, as the library holds it and songsInfo.json stores it. Every setter
/// raises change notification. JsonIgnore members are either worked out from the arrangements
/// and names, or per-session state (selection, play stats, the user's rating, notes and tags)
/// that other stores fill in after loading.
/// </summary>
public class Song : ObservableObject, IExportableData
{
    // ---- File ----

    public string FilePath { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string FileName { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public DateTime FileDate { get => field; set => SetProperty(ref field, value); }
    public long FileSize { get => field; set => SetProperty(ref field, value); }
    /// <summary>When the song first entered the library; kept across re-parses.</summary>
    public DateTime? DateAdded { get => field; set => SetProperty(ref field, value); }
    public string DlcKey { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    /// <summary>"Yes", or "No" for a package renamed so the game skips it.</summary>
    public string Enabled { get => field; set => SetProperty(ref field, value); } = "Yes";
    public string AudioFile { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    /// <summary>The key of the song's extracted audio in the audio cache.</summary>
    public string AudioCache { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public TimeSpan? AudioFileLength { get => field; set => SetProperty(ref field, value); }

    // ---- Metadata ----

    public NameSortPair Title
    {
        get => field;
        set { if (SetProperty(ref field, value)) InvalidateIdentityCache(); }
    } = new(string.Empty, string.Empty);

    public NameSortPair ArtistName
    {
        get => field;
        set { if (SetProperty(ref field, value)) InvalidateIdentityCache(); }
    } = new(string.Empty, string.Empty);

    public NameSortPair AlbumName
    {
        get => field;
        set { if (SetProperty(ref field, value)) InvalidateIdentityCache(); }
    } = new(string.Empty, string.Empty);

    public int Year { get => field; set => SetProperty(ref field, value); }
    /// <summary>The package version as a number; VersionText keeps the manifest's own text.</summary>
    public float? Version { get => field; set => SetProperty(ref field, value); }
    public string? VersionText { get => field; set => SetProperty(ref field, value); }
    public float? ArrangementVersion { get => field; set => SetProperty(ref field, value); }
    public string? ToolkitVersion { get => field; set => SetProperty(ref field, value); }
    public string PackageAuthor { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public string? Genre { get => field; set => SetProperty(ref field, value); }
    public int? PitchShift { get => field; set => SetProperty(ref field, value); }
    public bool HasShowlights { get => field; set => SetProperty(ref field, value); }
    /// <summary>Seconds of silence before the audio starts, when measured.</summary>
    public double? LeadingSilence { get => field; set => SetProperty(ref field, value); }
    /// <summary>Seconds to the chart's first note, when measured.</summary>
    public double? FirstNoteTime { get => field; set => SetProperty(ref field, value); }

    public List<Arrangement> Arrangements
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value ?? []))
                OnPropertyChanged(string.Empty);
        }
    } = [];

    /// <summary>The distinct tunings of the playable arrangements, as the packages name them.</summary>
    [JsonIgnore]
    public string Tunings1D => string.Join(", ", Playable.Select(a => a.Tuning).Where(t => t.Length > 0).Distinct());

    /// <summary>The short tuning name of the song's main arrangement (guitar before bass).</summary>
    [JsonIgnore]
    public string TuningShortName => MainArrangement is { } a ? TuningCategory.ShortName(a) : string.Empty;

    [JsonIgnore]
    public TuningFamily TuningFamily => MainArrangement is { } a ? TuningCategory.Classify(a) : TuningFamily.Unknown;

    /// <summary>The highest dynamic difficulty level of any arrangement; 0 for none.</summary>
    [JsonIgnore]
    public int Dd => Arrangements.Count == 0 ? 0 : Arrangements.Max(a => a.DdMax ?? 0);

    [JsonIgnore]
    public string ArrangementList => string.Join(", ", Arrangements.Select(a => a.ArrangementName));

    /// <summary>One badge letter per arrangement, e.g. "LRBV".</summary>
    [JsonIgnore]
    public string ArrangementsInitials => string.Concat(Arrangements.Select(a => a.BadgeLetter));

    [JsonIgnore] public bool HasLead => Arrangements.Any(a => a.BadgeLetter == "L");
    [JsonIgnore] public bool HasRhythm => Arrangements.Any(a => a.BadgeLetter == "R");
    [JsonIgnore] public bool HasBass => Arrangements.Any(a => a.BadgeLetter == "B");
    [JsonIgnore] public bool HasVocals => Arrangements.Any(a => a.IsVocals);

    private string? _artistTitleAlbum;

    /// <summary>
    /// "Artist - Title - Album", the text the quick search looks in. Cached; editing a name in
    /// place needs InvalidateIdentityCache.
    /// </summary>
    [JsonIgnore]
    public string ArtistTitleAlbum => _artistTitleAlbum ??= $"{ArtistName.Value} - {Title.Value} - {AlbumName.Value}";

    /// <summary>Drops what was worked out from the names, after they were edited.</summary>
    public void InvalidateIdentityCache()
    {
        _artistTitleAlbum = null;
        OnPropertyChanged(nameof(ArtistTitleAlbum));
    }

    // ---- Status ----

    public bool IsOfficialDlc { get => field; set => SetProperty(ref field, value); }
    public bool IsSongPack { get => field; set => SetProperty(ref field, value); }
    public bool IsPartOfPack { get => field; set => SetProperty(ref field, value); }
    public bool IsRsCompPack { get => field; set => SetProperty(ref field, value); }
    public bool IsSongsPsarc { get => field; set => SetProperty(ref field, value); }
    /// <summary>How many songs the package holds when it is a pack.</summary>
    public int PackSongCount { get => field; set => SetProperty(ref field, value); }
    public SongTaggerStatus Tagged { get => field; set => SetProperty(ref field, value); }
    public SongDataStatus Status { get => field; set => SetProperty(ref field, value); }
    public RepairStatus RepairStatus { get => field; set => SetProperty(ref field, value); }

    public IEnumerable<SongIssueType> QualityIssues
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value ?? []))
                OnIssuesChanged();
        }
    } = [];

    /// <summary>Issue names (SongIssueType names) the user chose to ignore for this song.</summary>
    public HashSet<string> IgnoredIssues
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value ?? []))
                OnIssuesChanged();
        }
    } = [];

    /// <summary>The known issues not ignored, each once, in the order found.</summary>
    [JsonIgnore]
    public IReadOnlyList<SongIssueInfo> IssueDetails => QualityIssues
        .Where(SongIssueCatalog.IsKnown)
        .Distinct()
        .Where(i => !IgnoredIssues.Contains(i.ToString()))
        .Select(SongIssueCatalog.Get)
        .ToList();

    [JsonIgnore]
    public int ActiveIssueCount => IssueDetails.Count;

    // ---- Ignition ----

    public int? IgnitionId { get => field; set => SetProperty(ref field, value); }
    public string? IgnitionVersion { get => field; set => SetProperty(ref field, value); }
    public string? LatestIgnitionVersion { get => field; set => SetProperty(ref field, value); }
    public string? IgnitionMatchMethod { get => field; set => SetProperty(ref field, value); }
    public int IgnitionMatchConfidence { get => field; set => SetProperty(ref field, value); }
    /// <summary>"Yes" when the song is in the user's Ignition collection, "Outdated" when a newer one is.</summary>
    public string InIgnitionCollection { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    public bool UpdateAvailable { get => field; set => SetProperty(ref field, value); }

    public bool IsUpdateAvailable() => SongFilterPredicates.IsUpdateAvailable(this);

    // ---- Per-session state ----

    [JsonIgnore] public bool Selected { get => field; set => SetProperty(ref field, value); }
    [JsonIgnore] public int Rating { get => field; set => SetProperty(ref field, value); }
    [JsonIgnore] public string Notes { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    [JsonIgnore] public IReadOnlyList<string> TagNames { get => field; set => SetProperty(ref field, value ?? []); } = [];
    [JsonIgnore] public string TagsDisplay { get => field; set => SetProperty(ref field, value ?? string.Empty); } = string.Empty;
    /// <summary>The best mastery of any arrangement, 0 to 1, from the game profile.</summary>
    [JsonIgnore] public double? MasteryPeak { get => field; set => SetProperty(ref field, value); }
    [JsonIgnore] public int PlayCount { get => field; set => SetProperty(ref field, value); }
    [JsonIgnore] public DateTime? LastPlayed { get => field; set => SetProperty(ref field, value); }
    /// <summary>True when the profile has the song, even with no plays.</summary>
    [JsonIgnore] public bool HasPlayStats { get => field; set => SetProperty(ref field, value); }

    private IEnumerable<Arrangement> Playable => Arrangements.Where(a => !a.IsVocals);

    private Arrangement? MainArrangement =>
        Playable.FirstOrDefault(a => !TuningCategory.IsBass(a)) ?? Playable.FirstOrDefault();

    private void OnIssuesChanged()
    {
        OnPropertyChanged(nameof(IssueDetails));
        OnPropertyChanged(nameof(ActiveIssueCount));
    }
}
