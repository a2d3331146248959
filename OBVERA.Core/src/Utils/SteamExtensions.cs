/*
 * Locates a Steam installation and the Rocksmith 2014 game folder (Steam app 221680) on Windows,
 * macOS and Linux, and lists per-account save folders under Steam's userdata. GetSteamRoot finds
 * Steam from the registry on Windows or from fixed home-relative folders elsewhere, and the
 * profile and folder-listing methods build on it. GetSteamDirectory picks one folder: the default
 * library, then other libraries read from libraryfolders.vdf, then Rocksmith registry keys on
 * Windows. EnumerateRocksmithDirectories instead gathers every existing candidate without
 * duplicates and puts verified game folders first. Most failures are caught and come back as an
 * empty string or list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace OBVERA.Core.Utils
{
    public static class SteamExtensions
    {
        /// <summary>
        /// Holds the SteamPath value, which callers convert from forward slashes to the platform
        /// separator before use.
        /// </summary>
        private const string SteamRegPath = @"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam";
        /// <summary>
        /// The Wow6432Node keys are tried before the plain ones, and this one is read under
        /// "installdir" while the other three use InstallValueName.
        /// </summary>
        private const string RsX64Path = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Ubisoft\Rocksmith2014";
        private const string RsX64Steam = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 221680";
        private const string RsX86Path = @"HKEY_LOCAL_MACHINE\SOFTWARE\Ubisoft\Rocksmith2014";
        private const string RsX86Steam = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 221680";
        private const string InstallValueName = "InstallLocation";

        /// <summary>
        /// On Windows the registry value is returned without checking that the folder exists. On
        /// macOS the result is one fixed folder, on Linux the first existing candidate, and on any
        /// other OS an empty string.
        /// </summary>
        public static string GetSteamRoot()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    string steamPath = GetRegistryString(SteamRegPath, "SteamPath");
                    if (!string.IsNullOrEmpty(steamPath))
                        return steamPath.Replace('/', Path.DirectorySeparatorChar);
                }
                catch { }
                // A missing value or a failed read gives an empty string; Windows has no
                // filesystem fallback here.
                return string.Empty;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string macSteamRoot = System.IO.Path.Combine(home, "Library", "Application Support", "Steam");
                if (!Directory.Exists(macSteamRoot))
                    return string.Empty;
                return macSteamRoot;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The candidates are checked in this order and the first existing one wins, so if
                // both ~/.steam/steam and ~/.local/share/Steam exist, the former is returned.
                string[] candidates = {
                    Path.Combine(home, ".steam", "steam"),
                    Path.Combine(home, ".local", "share", "Steam"),
                    Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".steam", "steam")
                };
                foreach (var candidate in candidates)
                {
                    if (Directory.Exists(candidate))
                        return candidate;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns each account folder name under userdata that has a 221680 subfolder, paired with
        /// that subfolder's path. If listing fails partway, the pairs already found are still
        /// returned.
        /// </summary>
        public static List<(string accountId, string remotePath)> EnumerateRocksmithProfiles()
        {
            string steamRoot = GetSteamRoot();
            if (string.IsNullOrEmpty(steamRoot))
                return new List<(string, string)>();

            string userdata = Path.Combine(steamRoot, "userdata");
            if (!Directory.Exists(userdata))
                return new List<(string, string)>();

            var results = new List<(string accountId, string remotePath)>();
            try
            {
                foreach (string dir in Directory.GetDirectories(userdata))
                {
                    string accountId = Path.GetFileName(dir);
                    string remote = Path.Combine(dir, "221680");
                    if (Directory.Exists(remote))
                        results.Add((accountId, remote));
                }
            }
            catch { }
            return results;
        }

        /// <summary>
        /// The macOS and Linux branches use their own searches rather than GetSteamRoot. The
        /// Windows branch falls back through the library list and then the registry, and returns a
        /// folder only if it exists.
        /// </summary>
        public static string GetSteamDirectory()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return GetMacSteamPath();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return GetLinuxSteamPath();

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return string.Empty;

            try
            {
                string steamRoot = GetRegistryString(SteamRegPath, "SteamPath");
                if (string.IsNullOrEmpty(steamRoot))
                    return string.Empty;

                steamRoot = steamRoot.Replace('/', Path.DirectorySeparatorChar);

                string rsDir = Path.Combine(steamRoot, "steamapps", "common", "Rocksmith2014");
                // The default folder must exist and pass IsRsFolder. Otherwise the library search
                // runs, and it may return an unverified path.
                if (!Directory.Exists(rsDir) || !IsRsFolder(rsDir))
                    rsDir = GetCustomRsFolder(steamRoot);

                if (string.IsNullOrEmpty(rsDir))
                {
                    // This chain works because GetRegistryString turns empty values into null, so
                    // the first non-empty value wins.
                    rsDir = GetRegistryString(RsX64Path, "installdir")
                        ?? GetRegistryString(RsX64Steam, InstallValueName)
                        ?? GetRegistryString(RsX86Path, InstallValueName)
                        ?? GetRegistryString(RsX86Steam, InstallValueName);
                }

                // Registry paths are only checked for existence here, not with IsRsFolder.
                if (!string.IsNullOrEmpty(rsDir) && Directory.Exists(rsDir))
                    return rsDir;
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Collects candidates from the default library, every extra library and, on Windows, the
        /// four registry keys. AppendIfExists keeps only existing folders and drops
        /// case-insensitive duplicates.
        /// </summary>
        public static List<string> EnumerateRocksmithDirectories()
        {
            var results = new List<string>();

            try
            {
                string steamRoot = GetSteamRoot();
                if (!string.IsNullOrEmpty(steamRoot))
                {
                    string mainRs = Path.Combine(steamRoot, "steamapps", "common", "Rocksmith2014");
                    AppendIfExists(mainRs, ref results);

                    var libraries = GetCustomSteamappsFolders(steamRoot);
                    foreach (var lib in libraries)
                    {
                        string altRs = Path.Combine(lib, "steamapps", "common", "Rocksmith2014");
                        AppendIfExists(altRs, ref results);
                    }
                }
            }
            catch { }


            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    AppendIfExists(GetRegistryString(RsX64Path, "installdir"), ref results);
                    AppendIfExists(GetRegistryString(RsX64Steam, InstallValueName), ref results);
                    AppendIfExists(GetRegistryString(RsX86Path, InstallValueName), ref results);
                    AppendIfExists(GetRegistryString(RsX86Steam, InstallValueName), ref results);
                }
                catch { }
            }

            // true compares above false, so verified folders sort first. List.Sort is not stable,
            // so order within each group may not follow discovery order. IsRsFolder hits the disk
            // on every comparison.
            results.Sort((a, b) => IsRsFolder(b).CompareTo(IsRsFolder(a)));

            return results;
        }

        /// <summary>The game folders found, verified ones first.</summary>
        public static IReadOnlyList<string> DetectRocksmithFolders() => EnumerateRocksmithDirectories();

        /// <summary>
        /// The `as string` cast turns a missing key, a missing value or a non-string value into
        /// null. Empty strings also become null, so callers can chain lookups with ??.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static string? GetRegistryString(string keyName, string valueName)
        {
            try
            {
                string? value = Registry.GetValue(keyName, valueName, null) as string;
                return string.IsNullOrEmpty(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A folder passes only with a non-empty dlc folder and a cache.psarc file. A copy whose
        /// dlc folder is empty fails even when cache.psarc is present.
        /// </summary>
        private static bool IsRsFolder(string folderPath)
        {
            if (!Directory.Exists(folderPath))
                return false;

            string dlcDir = Path.Combine(folderPath, "dlc");
            string psarcPath = Path.Combine(folderPath, "cache.psarc");

            if (!Directory.Exists(dlcDir) || !Directory.EnumerateFileSystemEntries(dlcDir).Any())
                return false;

            return File.Exists(psarcPath);
        }

        private static List<string> GetCustomSteamappsFolders(string mainSteamPath)
        {
            // With no libraryfolders.vdf, the result is an empty list, not an error.
            string foldersVdf = Path.Combine(mainSteamPath, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(foldersVdf))
                return new List<string>();

            // Takes the path of each library numbered from 1: the quoted value on its line in the
            // flat list, or its "path" entry in the nested list. Library 0 is the Steam folder
            // itself, which callers check on their own.
            var pathRegex = new Regex(@"^\t""[1-9]\d*""(?:\s*\{[^{}]*?""path"")?\s+""([^""]*)""", RegexOptions.Multiline);
            var libraries = new List<string>();
            foreach (Match match in pathRegex.Matches(File.ReadAllText(foldersVdf)))
            {
                // Empty quoted paths are skipped so they never produce relative paths when
                // combined.
                if (!string.IsNullOrEmpty(match.Groups[1].Value))
                    libraries.Add(match.Groups[1].Value);
            }
            return libraries;
        }

        /// <summary>
        /// Returns the first library folder that passes IsRsFolder. Failing that, it returns the
        /// last library that has a manifest, even if that folder is missing. For example, if
        /// libraries A and B both hold the manifest but neither passes, B's path is returned. With
        /// no manifest anywhere, it returns an empty string.
        /// </summary>
        private static string GetCustomRsFolder(string mainSteamPath)
        {
            var libraries = GetCustomSteamappsFolders(mainSteamPath);

            string? lastAlt = null;
            foreach (string lib in libraries)
            {
                string acf = Path.Combine(lib, "steamapps", "appmanifest_221680.acf");
                if (File.Exists(acf))
                {
                    // The manifest's directory is lib/steamapps, so this gives
                    // lib/steamapps/common/Rocksmith2014.
                    string altRs = Path.Combine(Path.GetDirectoryName(acf) ?? "", "common", "Rocksmith2014");
                    if (IsRsFolder(altRs))
                        return altRs;
                    lastAlt = altRs;
                }
            }

            return lastAlt ?? string.Empty;
        }

        private static string GetMacSteamPath()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string foldersVdf = Path.Combine(home, "Library", "Application Support", "Steam", "steamapps", "libraryfolders.vdf");
            if (!File.Exists(foldersVdf))
            {
                foldersVdf = Path.Combine(Path.Combine(home, "Library", "Application Support", "Steam"), "steamapps", "libraryfolders.vdf");
                if (!File.Exists(foldersVdf))
                    return string.Empty;
            }

            // Unlike the pattern in GetCustomSteamappsFolders, \d+ also accepts library "0", so
            // the main Steam folder is searched here as well.
            var pathRegex = new Regex(@"^\t""\d+""(?:\s*\{[^{}]*?""path"")?\s+""([^""]*)""", RegexOptions.Multiline);
            var libraries = new List<string>();
            foreach (Match match in pathRegex.Matches(File.ReadAllText(foldersVdf)))
            {
                if (!string.IsNullOrEmpty(match.Groups[1].Value))
                    libraries.Add(match.Groups[1].Value);
            }

            // When the vdf yields no entries, the Steam folder two levels above the vdf (above
            // steamapps) is searched instead.
            if (libraries.Count == 0)
            {
                string mainSteamPath = Path.GetDirectoryName(Path.GetDirectoryName(foldersVdf));
                if (!string.IsNullOrEmpty(mainSteamPath))
                    libraries.Add(mainSteamPath);
            }

            foreach (string lib in libraries)
            {
                string acf = Path.Combine(lib, "steamapps", "appmanifest_221680.acf");
                if (File.Exists(acf))
                {
                    string rsDir = Path.Combine(Path.GetDirectoryName(acf) ?? "", "common", "Rocksmith2014");
                    // Here only existence is required; IsRsFolder is not applied, unlike the Linux
                    // search.
                    if (Directory.Exists(rsDir))
                        return rsDir;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// For each existing candidate, it tries the default library and then the extra libraries,
        /// accepting only folders that pass IsRsFolder. The first success is returned.
        /// </summary>
        private static string GetLinuxSteamPath()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string[] candidates = {
                Path.Combine(home, ".steam", "steam"),
                Path.Combine(home, ".local", "share", "Steam"),
                Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".steam", "steam")
            };
            foreach (var candidate in candidates)
            {
                if (!Directory.Exists(candidate))
                    continue;

                string rsDir = Path.Combine(candidate, "steamapps", "common", "Rocksmith2014");
                if (IsRsFolder(rsDir))
                    return rsDir;

                string custom = GetCustomRsFolder(candidate);
                // GetCustomRsFolder can return an unverified last match, so the result is checked
                // again.
                if (!string.IsNullOrEmpty(custom) && IsRsFolder(custom))
                    return custom;
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds a path only when it is non-empty and exists, after normalisation. Duplicates are
        /// compared ignoring case on every OS.
        /// </summary>
        private static void AppendIfExists(string? path, ref List<string> results)
        {
            if (string.IsNullOrEmpty(path))
                return;

            // Normalising first makes "C:/Games/Rocksmith2014/" and "C:\Games\Rocksmith2014" the
            // same entry on Windows.
            path = path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(path))
                return;

            if (!results.Any(r => string.Equals(r, path, StringComparison.OrdinalIgnoreCase)))
                results.Add(path);
        }
    }
}
