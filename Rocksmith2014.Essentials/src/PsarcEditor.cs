using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Rocksmith2014.Common;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.PSARC;

namespace Rocksmith2014.Essentials;

/// <summary>Extensions and helper methods for editing PSARC files using the F# library.</summary>
public static class PsarcEditor
{
    /// <summary>
    /// Edits are done in memory, and the second argument is passed as true to the library for every
    /// high-level helper below.
    /// </summary>
    private static readonly EditOptions DefaultEditOptions = new(EditMode.InMemory, true);
    private static readonly JsonSerializerOptions ManifestWriteOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Prepends a <see cref="NamedEntry"/> to the PSARC file list.</summary>
    public static FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>> PrependEntry(NamedEntry entry) =>
        FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>>.FromConverter(files => FSharpList<NamedEntry>.Cons(entry, files));

    /// <summary>
    /// Adapts a C# delegate to the F# function type that PSARC.Edit expects.
    /// </summary>
    private static FSharpFunc<FSharpList<T>, FSharpList<T>> ToFSharpFunc<T>(this Func<FSharpList<T>, FSharpList<T>> func) =>
        FSharpFunc<FSharpList<T>, FSharpList<T>>.FromConverter(func.Invoke);

    private static FSharpList<T> ToFSharpList<T>(this IEnumerable<T> source) => ListModule.OfSeq(source);

    /// <summary>
    /// Applies the given transformation to all entries in the given list that match the given predicate.
    /// </summary>
    public static Task EditFiles(
        this PSARC.PSARC psarc,
        EditOptions options,
        Func<NamedEntry, bool> predicate,
        Func<NamedEntry, NamedEntry> transform)
    {
        // Entries that fail the predicate pass through unchanged, and the entry order is kept.
        var editFunc = ToFSharpFunc<NamedEntry>(files =>
            files.Select(file => predicate(file) ? transform(file) : file).ToFSharpList());

        return psarc.Edit(options, editFunc);
    }

    /// <summary>
    /// Applies the given transformations (1st item predicate, 2nd item transform) to all entries in the given list.
    /// The 1st transformation that matches an entry's corresponding predicate is used, doing nothing if none of them match.
    /// </summary>
    public static Task EditFiles(
        this PSARC.PSARC psarc,
        EditOptions options,
        params (Func<NamedEntry, bool> predicate, Func<NamedEntry, NamedEntry> transform)[] transformations)
    {
        var editFunc = ToFSharpFunc<NamedEntry>(files =>
            files.Select(file =>
            {
                // The first matching pair wins, so put more specific predicates earlier in the
                // array.
                foreach (var (predicate, transform) in transformations)
                    if (predicate(file))
                        return transform(file);
                // An entry that matches no predicate is kept as it is.
                return file;
            }).ToFSharpList());

        return psarc.Edit(options, editFunc);
    }

    /// <summary>Replaces the file with the given name with the given replacement.</summary>
    public static Task ReplaceFile(
        this PSARC.PSARC psarc,
        EditOptions options,
        string filename,
        NamedEntry replacement) =>
        psarc.EditFiles(options, file => file.Name == filename, _ => replacement);

    /// <summary>Adds the given file to the PSARC. If a file with the same name exists, it is replaced.</summary>
    public static Task AddOrReplaceFile(
        this PSARC.PSARC psarc,
        EditOptions options,
        NamedEntry entryToAddOrReplace)
    {
        // Any existing entry with the same name is dropped and the new entry is appended at the
        // end, so a replaced file moves to the end of the list.
        var editFunc = FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>>.FromConverter(files =>
            files.Where(f => f.Name != entryToAddOrReplace.Name)
                .Concat(new[] { entryToAddOrReplace })
                .ToFSharpList());

        return psarc.Edit(options, editFunc);
    }

    /// <summary>
    /// Adds or replaces multiple files in the PSARC. Files with existing names are replaced, new files are added.
    /// Entries with zero-length streams will be treated as file removals.
    /// </summary>
    public static Task AddOrReplaceFiles(
        this PSARC.PSARC psarc,
        EditOptions options,
        IEnumerable<NamedEntry> entriesToAddOrReplace)
    {
        // The input is materialized once, because it is enumerated twice below.
        var entries = entriesToAddOrReplace.ToList();
        // Only seekable streams can report a zero Length, so an empty non-seekable stream is added
        // as an empty file instead of being removed.
        var filesToRemove = entries
            .Where(entry => entry.Data.CanSeek && entry.Data.Length == 0)
            .Select(entry => entry.Name)
            .ToHashSet();

        // A duplicate name among the surviving entries makes ToDictionary throw an
        // ArgumentException before any edit starts.
        var filesToAddOrReplace = entries
            .Where(entry => !filesToRemove.Contains(entry.Name))
            .ToDictionary(e => e.Name);

        // Existing entries that are being removed or replaced are filtered out, then all additions
        // are appended in dictionary order.
        var editFunc = FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>>.FromConverter(files =>
            files.Where(f => !filesToRemove.Contains(f.Name) && !filesToAddOrReplace.ContainsKey(f.Name))
                 .Concat(filesToAddOrReplace.Values)
                 .ToFSharpList());

        return psarc.Edit(options, editFunc);
    }

    /// <summary>Converts the <see cref="Manifest"/> into a memory stream.</summary>
    public static MemoryStream MakeManifestData(Manifest manifest)
    {
        // Null fields are filled first, so the JSON writes "" or default values instead of null.
        FixNullManifestFields(manifest);
        // The pooled stream is returned to the caller, who owns it and must dispose it.
        var stream = MemoryStreamPool.Default.GetStream();
        JsonSerializer.Serialize(stream, manifest, ManifestWriteOptions);
        // The stream is rewound so callers can read the JSON from the start.
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Works on non-public instance fields through reflection, so it also changes the backing
    /// fields of the manifest that was passed in.
    /// </summary>
    private static void FixNullManifestFields(Manifest manifest)
    {
        foreach (var fi in typeof(Manifest).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            // Fields that already hold a value are left unchanged.
            if (fi.GetValue(manifest) is not null) continue;

            // Null strings become "", and null Nullable<T> fields become default(T), for example 0
            // for int?. Other null reference fields stay null.
            if (fi.FieldType == typeof(string))
                fi.SetValue(manifest, "");
            else if (Nullable.GetUnderlyingType(fi.FieldType) is { } underlying)
                fi.SetValue(manifest, Activator.CreateInstance(underlying));
        }
    }

    // ------------------------------------------------------------------
    //  High-level convenience methods
    // ------------------------------------------------------------------

    /// <summary>Write one entry into an existing PSARC archive.</summary>
    public static Task InjectEntry(string psarcPath, string entryPath, byte[] content) =>
        EditViaTempCopy(psarcPath, psarc =>
        {
            // The MemoryStream wraps the caller's array directly, so the array must not be changed
            // until the edit completes.
            var entry = new NamedEntry(entryPath, new MemoryStream(content));
            return psarc.AddOrReplaceFile(DefaultEditOptions, entry);
        });

    /// <summary>Write/replace one entry from an existing stream.</summary>
    public static Task InjectEntry(string psarcPath, string entryPath, Stream content) =>
        EditViaTempCopy(psarcPath, psarc =>
        {
            // The caller's stream is used as the entry data and stays owned by the caller.
            var entry = new NamedEntry(entryPath, content);
            return psarc.AddOrReplaceFile(DefaultEditOptions, entry);
        });

    /// <summary>Remove an entry from a PSARC.</summary>
    public static Task RemoveEntry(string psarcPath, string entryPath)
    {
        // Removing a name that is not in the archive is not an error; the archive is still
        // rewritten.
        var editFunc = FSharpFunc<FSharpList<NamedEntry>, FSharpList<NamedEntry>>.FromConverter(files =>
            files.Where(f => f.Name != entryPath).ToFSharpList());

        // Unlike AddOrReplaceFiles, this removes the entry whatever its stream length.
        return EditViaTempCopy(psarcPath, psarc => psarc.Edit(DefaultEditOptions, editFunc));
    }

    /// <summary>Replace an existing entry (must already exist).</summary>
    public static Task ReplaceEntry(string psarcPath, string entryPath, byte[] newContent) =>
        EditViaTempCopy(psarcPath, psarc =>
            psarc.ReplaceFile(DefaultEditOptions, entryPath, new NamedEntry(entryPath, new MemoryStream(newContent))));

    /// <summary>Edit a PSARC safely, replacing the original only on success.</summary>
    private static async Task EditViaTempCopy(string psarcPath, Func<PSARC.PSARC, Task> edit)
    {
        // The full path is resolved, so the temp file lands in the same directory and volume, and
        // the final Move is a rename rather than a cross-volume copy.
        var fullPath = Path.GetFullPath(psarcPath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException("PSARC file not found.", fullPath);

        // A GUID suffix keeps concurrent edits of the same archive from sharing a temp file, for
        // example "song.psarc.3f2a...tmp".
        var tempPath = Path.Combine(
            Path.GetDirectoryName(fullPath)!,
            $"{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // The original is never opened for writing, so a failed edit leaves it untouched.
            File.Copy(fullPath, tempPath);

            // The archive must be disposed before the Move, because the exclusive handle would
            // otherwise block the rename.
            await using (var psarc = OpenForEdit(tempPath))
            {
                await edit(psarc);
            }

            // The original is replaced only after the edit finishes without throwing.
            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            // Cleanup errors are swallowed so they do not mask the exception from the edit. After
            // a successful Move the file no longer exists.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>Extract one entry from a PSARC (read-only).</summary>
    public static async Task<byte[]> ExtractEntry(string psarcPath, string entryPath)
    {
        // A missing entry makes GetEntryStream fail rather than return empty data.
        await using var psarc = OpenRead(psarcPath);
        await using var stream = await psarc.GetEntryStream(entryPath);

        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        return ms.ToArray();
    }

    /// <summary>Extract one entry as a seekable stream (read-only).</summary>
    public static async Task<MemoryStream> ExtractEntryStream(string psarcPath, string entryPath)
    {
        await using var psarc = OpenRead(psarcPath);
        await using var stream = await psarc.GetEntryStream(entryPath);

        // This stream is not disposed here, because the caller takes ownership of it.
        var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        ms.Position = 0;
        return ms;
    }

    /// <summary>List all entry paths in the PSARC.</summary>
    public static async Task<List<string>> ListEntries(string psarcPath)
    {
        // The manifest lists entry names in archive order.
        await using var psarc = OpenRead(psarcPath);
        return psarc.Manifest.ToList();
    }

    // ------------------------------------------------------------------
    //  Helpers
    // ------------------------------------------------------------------

    private static PSARC.PSARC OpenRead(string path) =>
        Open(path, access: FileAccess.Read, share: FileShare.Read | FileShare.Write | FileShare.Delete);

    /// <summary>
    /// FileShare.None keeps other readers and writers off the temp file while it is edited.
    /// </summary>
    private static PSARC.PSARC OpenForEdit(string path) =>
        Open(path, access: FileAccess.ReadWrite, share: FileShare.None);

    /// <summary>
    /// The 64 KB asynchronous stream is handed to the PSARC, which then owns it. It is disposed
    /// here only if parsing fails.
    /// </summary>
    private static PSARC.PSARC Open(string path, FileAccess access, FileShare share)
    {
        var fs = new FileStream(
            path, FileMode.Open, access, share,
            bufferSize: 64 * 1024, options: FileOptions.Asynchronous);
        try
        {
            return PSARC.PSARC.Read(fs);
        }
        catch
        {
            fs.Dispose();
            throw;
        }
    }
}
