using OBVERA.Core.Entities;
using OBVERA.LocalTools;

namespace OBVERA.Tests.LocalTools;

public class DuplicateDetectionTests
{
    [Fact]
    public void SongsSharingADlcKeyFormOneGroup()
    {
        var first = new Song { DlcKey = "SameKey", FilePath = "/dlc/a_p.psarc", Version = 1f };
        var second = new Song { DlcKey = "samekey", FilePath = "/dlc/b_p.psarc", Version = 2f };
        Song[] songs =
        [
            first,
            second,
            new Song { DlcKey = "SameKey", FilePath = "/dlc/odlc.psarc", IsOfficialDlc = true },
            new Song { DlcKey = "Unique", FilePath = "/dlc/c_p.psarc" },
        ];

        var group = Assert.Single(new DuplicateDetectionService().FindDuplicatesByDlcKey(songs));

        Assert.Equal(DuplicateType.DlcKey, group.Type);
        Assert.Equal([first, second], group.Songs);
        Assert.True(group.LikelyDifferentVersions);
        Assert.False(group.HasPitchVariations);
    }
}
