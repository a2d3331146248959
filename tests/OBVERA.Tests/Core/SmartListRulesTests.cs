using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using Xunit;

namespace OBVERA.Tests.Core;

public class SmartListRulesTests
{
    private static readonly DateTime Now = new(2025, 6, 1);
    private static readonly short[] EStandard = [0, 0, 0, 0, 0, 0];
    private static readonly short[] DropD = [-2, 0, 0, 0, 0, 0];

    private static Arrangement Part(string name, double? mastery = null, DateTime? lastPlayed = null,
        short[]? offsets = null, int plays = 0) => new()
    {
        ArrangementName = name,
        TuningOffsets = offsets ?? EStandard,
        Mastery = mastery,
        LastPlayed = lastPlayed,
        PlayCount = plays,
    };

    private static Song NewSong(string key, string artist, params Arrangement[] parts) => new()
    {
        DlcKey = key,
        Title = new NameSortPair(key, key),
        ArtistName = new NameSortPair(artist, artist),
        Arrangements = [.. parts],
    };

    [Fact]
    public void MatchPicksTheWeakestPassingPartOncePerKey()
    {
        Song song = NewSong("a", "X", Part("Lead", 0.9), Part("Rhythm", 0.2), Part("Vocals"));
        Song duplicate = NewSong("A", "X", Part("Lead", 0.1));
        Song blankKey = NewSong(" ", "X", Part("Lead", 0.1));

        var matches = SmartListRules.Match([song, duplicate, blankKey], [], Now);

        var match = Assert.Single(matches);
        Assert.Same(song, match.Song);
        Assert.Equal("Rhythm", match.Arrangement.ArrangementName);
    }

    [Fact]
    public void SongRulesAndPartRulesBothApply()
    {
        Song rated = NewSong("rated", "X", Part("Lead", 0.5), Part("Bass", 0.1));
        rated.Rating = 4;
        Song unrated = NewSong("unrated", "X", Part("Lead", 0.5));
        SmartRule[] rules = [new RatingAtLeastRule(3), new ArrangementIsRule(ArrangementPart.Lead), new MasteryBetweenRule(29, 50)];

        var matches = SmartListRules.Match([rated, unrated], rules, Now);

        var match = Assert.Single(matches);
        Assert.Equal("rated", match.Song.DlcKey);
        Assert.Equal("Lead", match.Arrangement.ArrangementName);
    }

    [Fact]
    public void TuningRulesClassifyEachPart()
    {
        Song drop = NewSong("drop", "X", Part("Lead", offsets: DropD));
        Song standard = NewSong("standard", "X", Part("Lead"));
        Song dropBass = NewSong("dropBass", "X", Part("Bass", offsets: DropD));

        var family = SmartListRules.Match([drop, standard, dropBass], [new TuningFamilyRule(TuningFamily.Drop)], Now);
        var playsFrom = SmartListRules.Match([drop, standard, dropBass], [new PlaysFromRule("Drop D", DropD)], Now);

        Assert.Equal(["drop", "dropBass"], family.Select(m => m.Song.DlcKey));
        Assert.Equal(["drop", "dropBass"], playsFrom.Select(m => m.Song.DlcKey));
    }

    [Fact]
    public void LastPlayedRuleTreatsNeverPlayedAsLongAgo()
    {
        Song never = NewSong("never", "X", Part("Lead"));
        Song recent = NewSong("recent", "X", Part("Lead", lastPlayed: Now.AddDays(-2)));
        Song old = NewSong("old", "X", Part("Lead", lastPlayed: Now.AddDays(-40)));

        var longAgo = SmartListRules.Match([never, recent, old], [new LastPlayedRule(MoreThan: true, Days: 30)], Now);
        var lately = SmartListRules.Match([never, recent, old], [new LastPlayedRule(MoreThan: false, Days: 30)], Now);

        Assert.Equal(["never", "old"], longAgo.Select(m => m.Song.DlcKey));
        Assert.Equal(["recent"], lately.Select(m => m.Song.DlcKey));
    }

    [Fact]
    public void EvaluateOrdersByKeyThenNamesAndClampsTheLimit()
    {
        Song b = NewSong("b", "beta", Part("Lead", 0.5));
        Song a = NewSong("a", "Alpha", Part("Lead", 0.5));
        Song low = NewSong("low", "zed", Part("Lead", 0.1));

        var byMastery = SmartListRules.Evaluate([b, a, low], [], SmartListOrder.LowestMasteryFirst, limit: 0, Now);
        var all = SmartListRules.Evaluate([b, a, low], [], SmartListOrder.LowestMasteryFirst, limit: 10, Now);

        Assert.Equal(["low"], byMastery.Select(m => m.Song.DlcKey));
        Assert.Equal(["low", "a", "b"], all.Select(m => m.Song.DlcKey));
    }

    [Fact]
    public void LeastRecentlyPlayedPutsNeverPlayedFirst()
    {
        Song recent = NewSong("recent", "X", Part("Lead", lastPlayed: Now.AddDays(-1)));
        Song old = NewSong("old", "X", Part("Lead", lastPlayed: Now.AddDays(-100)));
        Song never = NewSong("never", "X", Part("Lead"));

        var list = SmartListRules.Evaluate([recent, old, never], [], SmartListOrder.LeastRecentlyPlayed, 10, Now);

        Assert.Equal(["never", "old", "recent"], list.Select(m => m.Song.DlcKey));
    }

    [Fact]
    public void AgoUsesWholeDaysWeeksMonthsAndYears()
    {
        Assert.Equal("Never", SmartListRules.Ago(null, Now));
        Assert.Equal("Yesterday", SmartListRules.Ago(Now.AddDays(-1.5), Now));
        Assert.Equal("13 days ago", SmartListRules.Ago(Now.AddDays(-13.9), Now));
        Assert.Equal("2 weeks ago", SmartListRules.Ago(Now.AddDays(-20), Now));
        Assert.Equal("12 months ago", SmartListRules.Ago(Now.AddDays(-364), Now));
        Assert.Equal("1 year ago", SmartListRules.Ago(Now.AddDays(-400), Now));
    }
}
