using Microsoft.Extensions.Logging.Abstractions;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Tags;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools;

public class TagTests
{
    private static readonly LoggingService Log = new(NullLoggerFactory.Instance);

    [Fact]
    public async Task UserTagsAreAssignedStoredAndShownBesideSystemTags()
    {
        var song = new Song
        {
            DlcKey = "TagSong",
            FileName = "tagsong_p.psarc",
            Arrangements = [new Arrangement { ArrangementName = "Lead", Tuning = "Drop D", DdMax = 10 }],
        };
        var other = new Song { DlcKey = "OtherSong", FileName = "other_p.psarc" };
        var tags = new TagService(Log);
        var rock = tags.CreateUserTag("Rock", "#FFFF0000");
        var live = tags.CreateUserTag("Live", "#FF00FF00");
        Assert.Equal(2, tags.AssignTag([song, other], rock.Id));
        tags.AssignTag(song, live.Id);
        await tags.SaveAsync();

        var next = new TagService(Log);
        await next.LoadAsync();
        next.ApplyTagsDisplayToSong(song);

        Assert.Equal(["Live", "Rock"], song.TagNames);
        Assert.Equal("PC, CDLC, Enabled, Drop D, Has DD, Rock, Live", song.TagsDisplay);
        Assert.Equal([("Live", 1), ("Rock", 2)], next.GetUserTagsWithCounts().Select(u => (u.Tag.Name, u.SongCount)));
    }

    [Fact]
    public void AStandardTuningOtherThanEIsNotTaggedEStandard()
    {
        var song = new Song
        {
            DlcKey = "LowSong",
            FileName = "lowsong_p.psarc",
            Arrangements = [new Arrangement { ArrangementName = "Lead", Tuning = "C Standard" }],
        };

        new TagService(Log).ApplyTagsDisplayToSong(song);

        Assert.Equal("PC, CDLC, Enabled, Custom Tuning, No DD", song.TagsDisplay);
    }

    [Fact]
    public async Task RatingAndNotesAreSavedAndFollowTheFileWhenMovedOrDisabled()
    {
        string path = Path.Combine(TestWorkFolder.NewFolder(), "songUserData.json");
        var store = new SongUserDataStore(Log, path);
        var song = new Song { FilePath = "/games/rs/dlc/mysong_p.psarc" };
        store.SetRating(song, 4);
        store.SetNotes(song, "learn the solo");
        store.ScheduleSave(TimeSpan.FromMinutes(5));
        Assert.True(store.HasPendingSave);
        Assert.False(File.Exists(path));

        await store.FlushAsync();

        Assert.False(store.HasPendingSave);
        var next = new SongUserDataStore(Log, path);
        await next.LoadAsync();
        var moved = new Song { FilePath = "/games/rs/dlc/The Band/mysong_p.disabled.psarc" };
        next.ApplyToSong(moved);
        Assert.Equal(4, moved.Rating);
        Assert.Equal("learn the solo", moved.Notes);
    }
}
