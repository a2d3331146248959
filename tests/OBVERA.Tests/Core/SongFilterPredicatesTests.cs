using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using Xunit;

namespace OBVERA.Tests.Core;

public class SongFilterPredicatesTests
{
    private static readonly short[] EStandard = [0, 0, 0, 0, 0, 0];
    private static readonly short[] DropD = [-2, 0, 0, 0, 0, 0];

    private static Arrangement Part(string name, short[]? offsets = null) =>
        new() { ArrangementName = name, TuningOffsets = offsets ?? EStandard };

    private static Song NewSong(string key, params Arrangement[] parts) => new()
    {
        DlcKey = key,
        FilePath = Path.Combine("/games/rs/dlc", key + "_p.psarc"),
        Title = new NameSortPair(key, key),
        ArtistName = new NameSortPair("Artist", "Artist"),
        Arrangements = [.. parts],
    };

    private static List<string> Keys(IEnumerable<Song> songs, SongManagerFilterState filter,
        string? charter = null, string? dlcFolder = null) =>
        SongFilterPredicates.Apply(songs, filter, charter, dlcFolder).Select(s => s.DlcKey).ToList();

    [Fact]
    public void PartFiltersPassSongsWithAnyTickedPart()
    {
        Song[] songs = [NewSong("lead", Part("Lead")), NewSong("bass", Part("Bass")), NewSong("rhythm", Part("Rhythm"))];

        var filter = new SongManagerFilterState { HasLeadOnly = true, HasBassOnly = true };

        Assert.Equal(["lead", "bass"], Keys(songs, filter));
    }

    [Fact]
    public void EnabledFlagsSplitOnTheExactNo()
    {
        Song on = NewSong("on", Part("Lead"));
        Song off = NewSong("off", Part("Lead"));
        off.Enabled = "No";

        Assert.Equal(["off"], Keys([on, off], new SongManagerFilterState { DisabledOnly = true }));
        Assert.Equal(["on"], Keys([on, off], new SongManagerFilterState { HideDisabled = true }));
    }

    [Fact]
    public void TuningFiltersUseTheGuitarParts()
    {
        Song drop = NewSong("drop", Part("Lead", DropD), Part("Bass", EStandard));
        Song standard = NewSong("standard", Part("Lead", EStandard), Part("Bass", DropD));

        Assert.Equal(["drop"], Keys([drop, standard], new SongManagerFilterState { TuningFamilies = [TuningFamily.Drop] }));
        // Only guitar parts count for "playable from", so a drop-tuned bass doesn't match.
        Assert.Equal(["drop"], Keys([drop, standard], new SongManagerFilterState { PlayableFromTuning = DropD }));
    }

    [Fact]
    public void FolderFilterComparesTopFolderUnderDlc()
    {
        Song rootSong = NewSong("root", Part("Lead"));
        Song inRock = NewSong("rock", Part("Lead"));
        inRock.FilePath = Path.Combine("/games/rs/dlc", "Rock", "Band", "rock_p.psarc");
        Song outside = NewSong("outside", Part("Lead"));
        outside.FilePath = Path.Combine("/elsewhere", "Rock", "x_p.psarc");
        Song[] songs = [rootSong, inRock, outside];

        Assert.Equal(["rock"], Keys(songs, new SongManagerFilterState { Folder = "rock" }, dlcFolder: "/games/rs/dlc"));
        Assert.Equal(["root"], Keys(songs, new SongManagerFilterState { Folder = "" }, dlcFolder: "/games/rs/dlc"));
        // Without a known dlc folder the folder filter is skipped.
        Assert.Equal(3, Keys(songs, new SongManagerFilterState { Folder = "Rock" }).Count);
    }

    [Fact]
    public void SongLevelFiltersCombine()
    {
        Song mine = NewSong("mine", Part("Lead"));
        mine.PackageAuthor = "me";
        mine.Rating = 4;
        mine.TagNames = ["Favourite"];
        Song other = NewSong("other", Part("Lead"));
        other.Rating = 5;
        other.TagNames = ["favourite"];

        var filter = new SongManagerFilterState { OnlyMyCdlc = true, MinRating = 3, TagNames = ["FAVOURITE"] };

        Assert.Equal(["mine"], Keys([mine, other], filter, charter: "me"));
    }

    [Fact]
    public void UpdatesAndIssuesFilters()
    {
        Song outdated = NewSong("outdated", Part("Lead"));
        outdated.InIgnitionCollection = "Outdated";
        Song flagged = NewSong("flagged", Part("Lead"));
        flagged.UpdateAvailable = true;
        Song ignoredIssue = NewSong("ignored", Part("Lead"));
        ignoredIssue.QualityIssues = [SongIssueType.WrongAppId];
        ignoredIssue.IgnoredIssues = [nameof(SongIssueType.WrongAppId)];
        Song withIssue = NewSong("issue", Part("Lead"));
        withIssue.QualityIssues = [SongIssueType.OldToolkit, SongIssueType.OldToolkit];
        Song[] songs = [outdated, flagged, ignoredIssue, withIssue];

        Assert.Equal(["outdated", "flagged"], Keys(songs, new SongManagerFilterState { ShowOutdatedOnly = true }));
        Assert.Equal(["issue"], Keys(songs, new SongManagerFilterState { SongsWithIssuesOnly = true }));
        Assert.Equal(1, withIssue.ActiveIssueCount);
    }

    [Fact]
    public void AdvancedSearchLooksBeyondTheNames()
    {
        Song song = NewSong("key", Part("Bass"));
        song.PackageAuthor = "Charter";
        song.Year = 1994;

        Assert.False(SongFilterPredicates.MatchesSearch(song, "199", advanced: false));
        Assert.True(SongFilterPredicates.MatchesSearch(song, "199", advanced: true));
        Assert.True(SongFilterPredicates.MatchesSearch(song, "charter", advanced: true));
        Assert.True(SongFilterPredicates.MatchesSearch(song, "artist - key", advanced: false));
    }

    [Fact]
    public void FilterStateRoundTripsAndCountsActiveFilters()
    {
        var state = new SongManagerFilterState
        {
            HideSongPacks = true,
            TuningFamilies = [TuningFamily.Drop, TuningFamily.Standard],
            PlayableFromTuning = DropD,
            Folder = "",
        };

        var back = SongManagerFilterState.Deserialize(state.Serialize());

        Assert.Equal(4, back.ActiveFilterCount);
        Assert.Equal([TuningFamily.Drop, TuningFamily.Standard], back.TuningFamilies);
        Assert.Equal(DropD, back.PlayableFromTuning);
        Assert.Equal("", back.Folder);
        Assert.Equal(0, SongManagerFilterState.Deserialize("not json").ActiveFilterCount);
    }
}
