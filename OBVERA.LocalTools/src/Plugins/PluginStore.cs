using System.Reflection;
using System.Text.Json;
using OBVERA.Core;
using OBVERA.Core.Plugins;

namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// The layout of the plugins folder: one folder per plugin, named by its id, holding its dlls and
/// manifest. Updates to a loaded plugin wait under ".pending/{id}", an install in progress under
/// ".installing-{id}", and a loaded plugin marked for removal carries a ".uninstall" file. Folders
/// starting with "." are never plugins.
/// </summary>
public static class PluginStore
{
    private const string PendingFolderName = ".pending";
    private const string StagingPrefix = ".installing-";
    internal const string UninstallMarker = ".uninstall";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static string FolderFor(string root, string id) => Path.Combine(root, id);

    public static string PendingFolderFor(string root, string id) => Path.Combine(root, PendingFolderName, id);

    /// <summary>
    /// Runs before any plugin is loaded, while nothing in the folder is locked: clears leftover
    /// install staging, removes plugins marked for removal (with any update staged for them), then
    /// moves staged updates into place. Problems go to <paramref name="report"/>; a step that
    /// fails is left for the next start.
    /// </summary>
    public static void PrepareAtStartup(string root, Action<string> report)
    {
        if (!Directory.Exists(root)) return;

        foreach (string staging in Directory.GetDirectories(root, StagingPrefix + "*"))
            TryDelete(staging, report);

        foreach (string folder in Directory.GetDirectories(root))
        {
            if (!File.Exists(Path.Combine(folder, UninstallMarker))) continue;
            string id = Path.GetFileName(folder);
            // The removal wins over an update staged before it.
            TryDelete(PendingFolderFor(root, id), report);
            TryDelete(folder, report);
        }

        string pendingRoot = Path.Combine(root, PendingFolderName);
        if (!Directory.Exists(pendingRoot)) return;

        foreach (string pending in Directory.GetDirectories(pendingRoot))
        {
            string id = Path.GetFileName(pending);
            // The old copy has to go first; if it can't, the update stays staged.
            if (!TryDelete(FolderFor(root, id), report)) continue;
            try
            {
                Directory.Move(pending, FolderFor(root, id));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                report($"Couldn't move the update of plugin {id} into place: {ex.Message}");
            }
        }

        if (!Directory.EnumerateFileSystemEntries(pendingRoot).Any())
            TryDelete(pendingRoot, report);
    }

    /// <summary>
    /// The installed plugins, in folder-name order. A folder counts when it holds the dll its
    /// manifest names or, without one, exactly one dll with "OBVERA.Plugins" in its name.
    /// </summary>
    public static IReadOnlyList<InstalledPlugin> Scan(string root)
    {
        var found = new List<InstalledPlugin>();
        if (!Directory.Exists(root)) return found;

        foreach (string folder in Directory.GetDirectories(root).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            string id = Path.GetFileName(folder);
            if (id.StartsWith('.')) continue;

            PluginManifest? manifest = ReadManifest(folder);
            string? entry = EntryDll(folder, manifest);
            if (entry is null) continue;

            found.Add(new InstalledPlugin
            {
                Id = id,
                Folder = folder,
                EntryDll = entry,
                Version = !string.IsNullOrWhiteSpace(manifest?.Version) ? manifest.Version : ReadVersion(entry),
                ApiSupported = PluginApi.IsSupported(PluginApiInspector.ReadApiVersion(entry)),
            });
        }
        return found;
    }

    /// <summary>Updates staged for the next start: plugin id to the staged version ("" when its manifest doesn't say).</summary>
    public static IReadOnlyDictionary<string, string> Pending(string root)
    {
        var pending = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string pendingRoot = Path.Combine(root, PendingFolderName);
        if (!Directory.Exists(pendingRoot)) return pending;

        foreach (string folder in Directory.GetDirectories(pendingRoot))
            pending[Path.GetFileName(folder)] = ReadManifest(folder)?.Version ?? "";
        return pending;
    }

    /// <summary>Deletes a folder and everything in it. A folder that isn't there counts as deleted.</summary>
    public static bool TryDelete(string path, Action<string> report)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            report($"Couldn't delete {path}: {ex.Message}");
            return false;
        }
    }

    /// <summary>Deletes one file. A file that isn't there counts as deleted.</summary>
    public static bool TryDeleteFile(string path, Action<string> report)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            report($"Couldn't delete {path}: {ex.Message}");
            return false;
        }
    }

    /// <summary>The folder's manifest; null when there is none or it can't be read.</summary>
    public static PluginManifest? ReadManifest(string dir)
    {
        string path = Path.Combine(dir, Constants.PluginManifestFile);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void WriteManifest(string dir, PluginManifest manifest) =>
        File.WriteAllText(Path.Combine(dir, Constants.PluginManifestFile), JsonSerializer.Serialize(manifest, JsonOptions));

    /// <summary>The dll's assembly version as major.minor.build; null when it isn't a readable assembly.</summary>
    public static string? ReadVersion(string dll)
    {
        try
        {
            return AssemblyName.GetAssemblyName(dll).Version?.ToString(3);
        }
        catch (Exception ex) when (ex is IOException or BadImageFormatException or ArgumentException)
        {
            return null;
        }
    }

    private static string? EntryDll(string folder, PluginManifest? manifest)
    {
        if (!string.IsNullOrWhiteSpace(manifest?.EntryDll))
        {
            string named = Path.Combine(folder, Path.GetFileName(manifest.EntryDll));
            return File.Exists(named) ? named : null;
        }

        string[] candidates = Directory.GetFiles(folder, "*.dll")
            .Where(f => Path.GetFileName(f).Contains("OBVERA.Plugins", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        return candidates.Length == 1 ? candidates[0] : null;
    }
}
