using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Plugins;
using Microsoft.Extensions.Logging;

namespace OBVERA.LocalTools.Plugins;

/// <summary>
/// Installs, uninstalls, and verifies plugins. Tightly coupled to the filesystem layout under Constants.PluginsFolder.
/// 
/// This service handles:
///   - Installing plugins from files or URLs
///   - Verifying plugin integrity via SHA-256
///   - Managing the plugins folder structure
///   - Marking plugins for removal on restart if currently loaded
/// </summary>
public class PluginInstallerService
{
    private readonly ILoggingService _logger;
    private readonly string _root;
    private readonly Func<string, bool> _isInUse;

    /// <summary>
    /// Require a valid CalbeTor signature on every downloaded plugin (PluginSignature) before installing it.
    /// Defaults to PluginTrust.RequireSignature; tests turn it off to check the rest without a signed package.
    /// </summary>
    internal bool RequireSignature { get; init; } = PluginTrust.RequireSignature;

    /// <summary>The keys a plugin's signature counts against. CalbeTor's by default; tests use one of their own.</summary>
    internal IReadOnlyList<string> SigningKeys { get; init; } = PluginSignature.PublicKeys;

    /// <param name="logger">Where to write progress and errors.</param>
    /// <param name="pluginsFolder">The folder holding installed plugins; defaults to Constants.PluginsFolder.</param>
    /// <param name="isInUse">Tells whether a plugin folder is loaded right now; defaults to whether any loaded assembly comes from it.</param>
    internal PluginInstallerService(ILoggingService logger, string? pluginsFolder, Func<string, bool>? isInUse)
    {
        _logger = logger;
        _root = pluginsFolder ?? Constants.PluginsFolder;
        _isInUse = isInUse ?? IsLoadedFrom;
    }

    public PluginInstallerService(ILoggingService logger) : this(logger, null, null) { }

    /// <summary>The plugins folder this service installs into.</summary>
    public string PluginsFolder => _root;

    /// <summary>Outcome of an install attempt. </summary>
    /// <param name="Success">Whether the install finished. </param>
    /// <param name="Message">Short description of the result shown to the user. </param>
    /// <param name="InstalledPath">Folder the plugin ended up in, or null when nothing was installed. </param>
    /// <param name="Id">Id of the installed plugin, or null when nothing was installed. </param>
    /// <param name="Staged">True when a new version was staged because the old one was in use. </param>
    public record InstallResult(bool Success, string Message, string? InstalledPath = null, string? Id = null, bool Staged = false);

    /// <summary>Installs a plugin from a local file. </summary>
    /// <param name="filePath">A .zip package or a single .dll. </param>
    /// <param name="expectedSha256">Optional checksum that must match before install. </param>
    /// <returns>The outcome of the install. </returns>
    public async Task<InstallResult> InstallFromFileAsync(string filePath, string? expectedSha256 = null)
    {
        if (!File.Exists(filePath))
            return new InstallResult(false, "File not found.");

        // The checksum is taken over the file as received, before any extraction, so a mismatched
        // download never reaches the temp folder or the plugins folder.
        if (!string.IsNullOrWhiteSpace(expectedSha256) && !await VerifyAsync(filePath, expectedSha256, filePath))
            return ChecksumFailed();

        string ext = Path.GetExtension(filePath).ToLowerInvariant();
        if (ext is not ".dll" and not ".zip")
            return new InstallResult(false, $"Unsupported file type: {ext}. Use .dll or .zip files.");

        // A fresh GUID-named folder per call keeps two installs running at once from extracting
        // into each other's files.
        string extractDir = Path.Combine(Path.GetTempPath(), $"obvera_plugin_extract_{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(extractDir);
            if (ext == ".zip")
                await Task.Run(() => ZipFile.ExtractToDirectory(filePath, extractDir));
            else
                File.Copy(filePath, Path.Combine(extractDir, Path.GetFileName(filePath)));

            // InstallPackage does blocking file work, so it runs on the thread pool rather than on
            // the caller's context.
            return await Task.Run(() => InstallPackage(extractDir));
        }
        catch (InvalidDataException)
        {
            return new InstallResult(false, "The file is not a valid zip archive.");
        }
        catch (Exception ex)
        {
            return new InstallResult(false, $"Install failed: {ex.Message}");
        }
        finally
        {
            // Cleanup is best effort: a leftover temp folder must not turn a finished install into
            // a failure.
            try { Directory.Delete(extractDir, recursive: true); } catch { }
        }
    }

    /// <summary>Downloads a plugin over HTTPS, then installs it through InstallFromFileAsync. </summary>
    /// <param name="url">An https:// link to a .zip package or a .dll. </param>
    /// <param name="expectedSha256">Optional checksum that must match before install. </param>
    /// <param name="ct">Cancels the download. </param>
    /// <returns>The outcome of the install. </returns>
    public async Task<InstallResult> InstallFromUrlAsync(string url, string? expectedSha256 = null, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return new InstallResult(false, "Invalid URL.");

        // Plain HTTP is refused outright, whether or not a checksum was supplied.
        if (uri.Scheme != Uri.UriSchemeHttps)
            return new InstallResult(false, "Only HTTPS URLs are supported for security.");

        // The temp file keeps the URL's extension because InstallFromFileAsync chooses between zip
        // and dll by extension; an unrecognised path is treated as a zip.
        string tempPath = Path.Combine(Path.GetTempPath(), $"obvera_plugin_{Guid.NewGuid():N}{GetExtensionFromUrl(uri)}");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            // Only scheme, host and path are logged, so query-string tokens in the URL stay out of
            // the log.
            _logger.Log(LogLevel.Information, "Downloading plugin from: " + uri.GetLeftPart(UriPartial.Path));

            using var response = await http.GetAsync(uri, ct);
            response.EnsureSuccessStatusCode();

            // The file stream is closed before InstallFromFileAsync reopens it for hashing and
            // extraction; left open, it could block that read or leave the checksum hashing a
            // partial file.
            await using (var fs = File.Create(tempPath))
            {
                await response.Content.CopyToAsync(fs, ct);
                await fs.FlushAsync(ct);
            }

            return await InstallFromFileAsync(tempPath, expectedSha256);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new InstallResult(false, $"Download failed: {ex.Message}");
        }
        finally
        {
            try { File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>Removes an installed plugin, or stages a version that is already loaded for next launch. </summary>
    /// <param name="id">Plugin id. </param>
    /// <returns>True if the plugin is gone or queued for removal. </returns>
    public bool Uninstall(string id)
    {
        string folder = PluginStore.FolderFor(_root, id);
        // Any update staged for next start is dropped first, so an uninstall is not undone by a
        // pending version moved into place at startup.
        PluginStore.TryDelete(PluginStore.PendingFolderFor(_root, id), Report);
        // Nothing installed counts as success, so calling Uninstall twice returns true both times.
        if (!Directory.Exists(folder)) return true;

        if (!_isInUse(folder) && PluginStore.TryDelete(folder, Report))
        {
            _logger.Log(LogLevel.Information, $"Plugin {id} removed.");
            return true;
        }

        // Loaded already, so the DLLs are locked. The marker is handled when OBVERA next starts
        try
        {
            // An empty marker file is enough; its presence alone flags the folder for removal at
            // the next start.
            File.WriteAllText(Path.Combine(folder, ".uninstall"), "");
            _logger.Log(LogLevel.Information, $"Plugin {id} marked for removal on restart.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Log(LogLevel.Error, $"Couldn't mark plugin {id} for removal: {ex.Message}");
            return false;
        }
    }

    /// <summary>Computes the lowercase hex SHA-256 checksum of a file. </summary>
    /// <param name="path">Path to the file. </param>
    /// <returns>The checksum as lowercase hex. </returns>
    public static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>True when the file in question is a valid .NET assembly.</summary>
    /// <param name="dllPath">DLL to check. </param>
    /// <returns>True when it loads as an assembly. </returns>
    public static bool ValidateIsAssembly(string dllPath)
    {
        // GetAssemblyName reads only the metadata without loading the DLL, so a native DLL or any
        // other file makes it throw and gives false.
        try { AssemblyName.GetAssemblyName(dllPath); return true; }
        catch { return false; }
    }

    /// <summary>Copies a prepared plugin folder into place, replacing any older copy. </summary>
    /// <param name="extractDir">Folder holding the extracted package. </param>
    /// <returns>The outcome of the install. </returns>
    internal InstallResult InstallPackage(string extractDir)
    {
        PluginManifest? manifest = PluginStore.ReadManifest(extractDir);

        // OBVERA plugins are recognized by the "OBVERA.Plugins" infix in the DLL filename (e.g. OBVERA.Plugins.CalbeTor.dll).
        List<string> candidates = Directory.GetFiles(extractDir, "*.dll", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f).Contains("OBVERA.Plugins", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // With a manifest we install exactly the entry DLL it names; without one there's nothing to pick between dependencies
        string? entry = null;
        // When a manifest names an entry DLL that isn't among the candidates, entry stays null and
        // the install fails rather than falling back to another DLL.
        if (!string.IsNullOrWhiteSpace(manifest?.EntryDll))
            entry = candidates.FirstOrDefault(f =>
                Path.GetFileName(f).Equals(Path.GetFileName(manifest.EntryDll), StringComparison.OrdinalIgnoreCase));
        else if (candidates.Count == 1)
            entry = candidates[0];
        if (entry is null)
            return new InstallResult(false, candidates.Count == 0
                ? "No plugin DLL found. Plugin DLLs must contain 'OBVERA.Plugins' in the filename."
                : "The package holds more than one plugin DLL and no manifest says which one to load.");

        if (!ValidateIsAssembly(entry))
            return new InstallResult(false, $"{Path.GetFileName(entry)} is not a .NET assembly.");

        // Refuse an incompatible plugin now rather than letting LoadPlugin fail at next startup
        int? apiVersion = PluginApiInspector.ReadApiVersion(entry);
        // A null version, meaning none could be read, is judged by PluginApi.IsSupported; the
        // message picks between newer and older only by comparing against 7.
        if (!PluginApi.IsSupported(apiVersion))
            return new InstallResult(false, apiVersion > 7
                ? "This plugin needs a newer version of OBVERA. Update the app first."
                : "This plugin was built for an older version of OBVERA and needs an update from its author.");

        // The manifest id wins; otherwise the assembly name is used, and the file name only if
        // that name is null.
        string id = !string.IsNullOrWhiteSpace(manifest?.Id)
            ? manifest.Id
            : AssemblyName.GetAssemblyName(entry).Name ?? Path.GetFileNameWithoutExtension(entry);

        // The id becomes a folder name
        if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.StartsWith('.'))
            return new InstallResult(false, $"Invalid plugin id '{id}'.");

        // Only CalbeTor's plugins can be installed. The signature says they are, whether the plugin arrived as someone's own file or off the catalog.
        string? version = manifest?.Version;
        // A valid signature replaces the manifest's version with the signed one, so the blocklist
        // is checked against the version that was actually signed.
        if (RequireSignature)
        {
            PluginSignatureResult signed = PluginSignature.Verify(id,
                Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories), SigningKeys);
            if (!signed.Valid)
            {
                // Someone who builds their own copy can leave the signature out or sign it with their own key.
                _logger.Log(LogLevel.Warning, $"Plugin {id} rejected: {signed.Problem}.");
                return new InstallResult(false, $"Not installed: {signed.Problem}. Only plugins from CalbeTor can be installed.");
            }
            version = signed.Version;
        }

        // A version the community reported as broken isn't installed.
        PluginBlock? block = PluginBlocklist.Find(PluginBlocklist.Load(PluginBlocklist.PathFor(_root)), id, version);
        if (block is not null)
            return new InstallResult(false, $"Not installed: {PluginTrust.BlockedText(block)}.");

        string target = PluginStore.FolderFor(_root, id);
        bool inUse = _isInUse(target);

        // If the plugin is already loaded, don't remove it. Copy the new version beside it under a
        // different name and let OBVERA move it into place when it next starts. A removal marker left
        // by a failed uninstall has to be cleared, or the update would be deleted at startup.
        string finalDir = inUse ? PluginStore.PendingFolderFor(_root, id) : target;
        if (inUse)
            PluginStore.TryDeleteFile(Path.Combine(target, ".uninstall"), Report);

        Directory.CreateDirectory(_root);
        // The staging folder sits under the plugins root, on the same volume as the target, so
        // Directory.Move can rename it instead of copying across drives.
        string staging = Path.Combine(_root, ".installing-" + id);
        // A staging folder left by an earlier failed install is cleared first, so its files can't
        // mix with the new ones.
        PluginStore.TryDelete(staging, Report);

        // Copy to a staging folder first, then replace. Replacing the folder a plugin's DLLs live in can't be done while the plugin is loaded.
        try
        {
            Directory.CreateDirectory(staging);
            foreach (var source in Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories))
                File.Copy(source, Path.Combine(staging, Path.GetFileName(source)), overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PluginStore.TryDelete(staging, Report);
            return new InstallResult(false, $"Couldn't copy {id}: {ex.Message}");
        }

        // A missing finalDir counts as deleted, so a first install goes straight on; a locked one
        // aborts and the old copy stays as it was.
        if (!PluginStore.TryDelete(finalDir, Report))
        {
            PluginStore.TryDelete(staging, Report);
            return new InstallResult(false, $"Couldn't replace the existing copy of {id}. Restart OBVERA and try again.");
        }
        // After a normal install, any older staged update is dropped so it can't replace this
        // version at the next start.
        if (!inUse)
            PluginStore.TryDelete(PluginStore.PendingFolderFor(_root, id), Report);

        // Directory.Move fails when the destination's parent is missing, so the parent is created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(finalDir)!);
        Directory.Move(staging, finalDir);

        // The manifest is written after the move and is excluded from the signature, so rewriting
        // it doesn't break a later VerifyFolder check.
        PluginStore.WriteManifest(finalDir, new PluginManifest
        {
            Id = id,
            Name = string.IsNullOrWhiteSpace(manifest?.Name) ? id.Replace("OBVERA.Plugins.", "") : manifest.Name,
            Version = !string.IsNullOrWhiteSpace(version) ? version : PluginStore.ReadVersion(entry) ?? "",
            Description = manifest?.Description ?? "",
            Author = manifest?.Author ?? "",
            EntryDll = Path.GetFileName(entry),
            MinAppVersion = manifest?.MinAppVersion,
        });

        _logger.Log(LogLevel.Information, inUse
            ? $"Plugin {id} is loaded; update staged for next start."
            : $"Plugin {id} installed to {finalDir}.");
        string displayName = id.Replace("OBVERA.Plugins.", "");
        return new InstallResult(true,
            inUse ? $"{displayName} will be updated when OBVERA restarts." : $"{displayName} installed. Restart OBVERA to load it.",
            finalDir, id, Staged: inUse);
    }

    private static bool IsLoadedFrom(string folder)
    {
        // The trailing separator keeps a folder such as "Foo" from matching assemblies loaded from
        // "FooBar".
        string prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return AppDomain.CurrentDomain.GetAssemblies().Any(a =>
            !a.IsDynamic && !string.IsNullOrEmpty(a.Location) &&
            a.Location.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<bool> VerifyAsync(string path, string expectedSha256, string source)
    {
        string actual = await ComputeSha256Async(path);
        // The expected value is trimmed and compared ignoring case, so pasted checksums in upper
        // case or with stray spaces still match.
        if (actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _logger.Log(LogLevel.Information, "Plugin download verified: " + actual);
            return true;
        }

        _logger.Log(LogLevel.Error, $"Plugin rejected: SHA-256 mismatch for {source} (expected {expectedSha256}, got {actual}).");
        return false;
    }

    // What's shown when a catalog download doesn't match the published checksum.
    private static InstallResult ChecksumFailed() =>
        new(false, "Download failed verification - the file does not match the checksum the catalog published. It was discarded and nothing was installed.");

    private void Report(string message) => _logger.Log(LogLevel.Warning, message);

    /// <summary> Gets the file extension of a URL path, defaulting to .zip if not recognized.</summary>
    private static string GetExtensionFromUrl(Uri uri)
    {
        string path = uri.AbsolutePath;
        if (path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            return ".dll";

        return ".zip";
    }
}
