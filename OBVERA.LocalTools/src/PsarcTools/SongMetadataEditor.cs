/*
 * Rewrites artist, song, album and year in the manifest entries of a PSARC and sets toolkit fields
 * in its toolkit.version entry, all inside one edit session. PsarcEditor.EditFiles receives two
 * pairs of a name test and a transform, and each transform returns a replacement entry. Commit
 * runs only after EditFiles completes without throwing.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;

namespace OBVERA.LocalTools.PsarcTools;

public static class SongMetadataEditor
{
    public static async Task UpdateManifestMetadata(string filePath, string artist, string title, string album, int year, string version)
    {
        await using var session = PsarcEditSession.Begin(filePath);

        await PsarcEditor.EditFiles(session.Psarc,
            new EditOptions(EditMode.InMemory, true),
            ((NamedEntry file) => PsarcEntryNames.IsManifest(file.Name),
             (NamedEntry file) =>
             {
                 // Rewind first, because the deserializer reads from the stream's current
                 // position.
                 file.Data.Position = 0;
                 var manifest = JsonSerializer.Deserialize<Manifest>(file.Data, ManifestJson.EditOptions);
                 // A null result leaves the manifest entry as it was.
                 if (manifest is null)
                     return file;

                 foreach (var entry in manifest.Entries.Values)
                 {
                     // A sort name is overwritten only when the display name changes: renaming
                     // artist A to B sets ArtistNameSort to B, while saving B again keeps any
                     // existing sort name.
                     if (entry.Attributes.ArtistName != artist)
                         entry.Attributes.ArtistNameSort = artist;

                     if (entry.Attributes.SongName != title)
                         entry.Attributes.SongNameSort = title;

                     if (entry.Attributes.AlbumName != album)
                         entry.Attributes.AlbumNameSort = album;

                     entry.Attributes.ArtistName = artist;
                     entry.Attributes.SongName = title;
                     entry.Attributes.AlbumName = album;
                     entry.Attributes.SongYear = year;
                 }

                 var stream = PsarcEditor.MakeManifestData(manifest);
                 return new NamedEntry(file.Name, stream);
             }),
            ((NamedEntry file) => file.Name == "toolkit.version",
             (NamedEntry file) =>
             {
                 var entries = new Dictionary<string, string>
                 {
                     ["Toolkit version"] = "DLC Builder v3.5.0 (OBVERA2)",
                 };
                 // With a null version, any existing Package Version line is left untouched.
                 if (version is not null)
                     entries["Package Version"] = version;

                 var stream = ToolkitVersionWriter.UpdateTkVersionStream(file.Data, entries);
                 return new NamedEntry(file.Name, stream);
             }));

        session.Commit();
    }
}
