using System.Text;
using OBVERA.Tests.Core;
using Rocksmith2014.Common;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;

namespace OBVERA.Tests.Essentials;

public class PsarcEditorTests
{
    private static PSARC OpenForEdit(string path) =>
        PSARC.Read(new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 65536, true));

    private static NamedEntry Entry(string name, string text) => new(name, new MemoryStream(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public async Task AddsReplacesAndRemovesEntriesOfAPackageOnDisk()
    {
        string path = TestPackages.WriteEmpty(Path.Combine(TestWorkFolder.NewFolder(), "song_p.psarc"));
        var options = new EditOptions(EditMode.InMemory, true);

        await using (var psarc = OpenForEdit(path))
            await psarc.AddOrReplaceFiles(options, [Entry("a.txt", "first"), Entry("b.txt", "keep")]);
        await using (var psarc = OpenForEdit(path))
            await psarc.AddOrReplaceFiles(options, [Entry("a.txt", "second"), new NamedEntry("b.txt", new MemoryStream())]);

        Assert.Equal(["a.txt"], await PsarcEditor.ListEntries(path));
        Assert.Equal("second", Encoding.UTF8.GetString(await PsarcEditor.ExtractEntry(path, "a.txt")));

        await PsarcEditor.InjectEntry(path, "c.txt", Encoding.UTF8.GetBytes("third"));
        await PsarcEditor.RemoveEntry(path, "a.txt");
        Assert.Equal(["c.txt"], await PsarcEditor.ListEntries(path));
        Assert.Equal("third", Encoding.UTF8.GetString(await PsarcEditor.ExtractEntry(path, "c.txt")));
    }
}
