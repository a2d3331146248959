using OBVERA.LocalTools.PsarcTools;
using OBVERA.Tests.Core;

namespace OBVERA.Tests.LocalTools.Tools;

public class LyricsTests
{
    [Fact]
    public void VocalsLoadAndTheReviewFindsEmptyLyrics()
    {
        var services = new ToolServices();
        string xml = Path.Combine(TestWorkFolder.NewFolder(), "vocals.xml");
        File.WriteAllText(xml,
            "<vocals count=\"3\"><vocal time=\"1.0\" note=\"60\" length=\"0.5\" lyric=\"Hel-\"/>" +
            "<vocal time=\"1.5\" note=\"60\" length=\"0.5\" lyric=\"lo+\"/>" +
            "<vocal time=\"2.5\" note=\"60\" length=\"0.5\" lyric=\"\"/></vocals>");

        var result = new LyricsService(services.Explorer, services.Logger).LoadFromXmlFile(xml);

        var document = Assert.Single(result.Documents);
        Assert.Equal(3, document.Notes.Count);
        Assert.Contains(document.Findings, f => f.Code == "L01");
    }
}
