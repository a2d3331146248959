using System.IO;
using OBVERA.Core.Interfaces;
using Microsoft.Extensions.Logging;
using RalvoVo.ViewModels.Common;

namespace RalvoVo.Services;

/// <summary>
/// Moves the install onto the new exe name. Started as the old exe, it
/// repoints the shortcuts aimed at it to the new exe and relaunches through
/// that; started as the new exe, it deletes the old exe's files left in the
/// install folder.
/// </summary>
internal sealed class LegacyExeRedirect
{
    internal const string LegacyExeName = "LordaNo.Desktop.exe";
    internal const string NewExeName = "CalbeTor Song Manager 2.exe";

    private readonly IShortcutStore _shortcuts;
    private readonly ILoggingService? _logger;

    public LegacyExeRedirect(IShortcutStore shortcuts, ILoggingService? logger = null)
    {
        _shortcuts = shortcuts;
        _logger = logger;
        StartProcess = static (exe, args) => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false }
        );
    }

    /// <summary>Launching the new exe, behind a seam so tests don't start one.</summary>
    internal Action<string, string> StartProcess { get; set; }

    /// <summary>
    /// Returns true when this process was started as the old exe and has
    /// handed off; the caller should then close without doing anything else.
    /// </summary>
    public bool TryRedirect(string? processPath, IReadOnlyList<string> args)
    {
        if (string.IsNullOrEmpty(processPath)) return false;
        // Names are compared case-insensitively. Under any other exe name this returns false and
        // changes nothing.
        if (!string.Equals(Path.GetFileName(processPath), LegacyExeName, StringComparison.OrdinalIgnoreCase))
            return false;

        var installDir = Path.GetDirectoryName(processPath)!;
        var target = Path.Combine(installDir, NewExeName);

        // Only ever redirect INTO a folder that actually carries the new exe.
        if (!File.Exists(target)) return false;

        // Shortcuts prefer a new exe in the folder above, if there is one,
        // and fall back to the one beside this exe.
        var parent = Path.GetDirectoryName(installDir);
        // parent is null when the install folder is a drive root, and then only the exe beside
        // this one is used.
        var neighbour = parent == null ? null : Path.Combine(parent, NewExeName);
        // For example, run as C:\Apps\Old\LordaNo.Desktop.exe: shortcuts go to
        // C:\Apps\CalbeTor Song Manager 2.exe if it exists, otherwise to C:\Apps\Old\CalbeTor Song
        // Manager 2.exe.
        var destination = neighbour != null && File.Exists(neighbour) ? neighbour : target;

        // Rewrite shortcuts that point at this exe or at the old exe name in
        // the folder above; any other shortcut stays untouched. SetTarget
        // rewrites the working directory too.
        var launchedPath = neighbour == null ? null : Path.Combine(parent!, LegacyExeName);
        var touched = 0;
        foreach (var shortcut in _shortcuts.FindShortcuts())
        {
            try
            {
                var pointsAt = _shortcuts.GetTarget(shortcut);
                if (string.IsNullOrWhiteSpace(pointsAt)) continue;

                // SamePath compares full paths case-insensitively, so differently cased or
                // relative targets still match. GetFullPath throwing on a bad target lands in the
                // catch below.
                var matches = SamePath(pointsAt, processPath) ||
                              (launchedPath != null && SamePath(pointsAt, launchedPath));
                if (!matches) continue;

                // The working directory becomes the destination's own folder.
                _shortcuts.SetTarget(shortcut, destination, Path.GetDirectoryName(destination));
                touched++;
            }
            catch (Exception ex)
            {
                // A shortcut that cannot be read or written doesn't stop the
                // handoff below, which is what actually matters.
                _logger?.Log(LogLevel.Warning, $"Startup: couldn't update shortcut {Path.GetFileName(shortcut)}: {ex.Message}");
            }
        }

        _logger?.Log(LogLevel.Information,
            $"Startup: started from the old exe name; moved {touched} shortcut(s) to {Path.GetFileName(destination)} and restarting through it.");

        // Pass through the user's own arguments, with the restart switch first
        // and never twice.
        var quoted = args.Where(a => a != AppViewModel.RestartArgument).Select(a => a.Contains(' ') ? $"\"{a}\"" : a);
        // The relaunch always goes to the new exe beside this one, even when shortcuts now point
        // to the folder above. For example, arguments ["--obvera-restart", "my song"] become:
        // --obvera-restart "my song".
        StartProcess(target, string.Join(' ', new[] { AppViewModel.RestartArgument }.Concat(quoted)));
        return true;
    }

    /// <summary>
    /// When running as the new exe, deletes the old exe's files left in the
    /// install folder. Returns how many were removed.
    /// </summary>
    public int CleanUp(string? processPath)
    {
        if (string.IsNullOrEmpty(processPath)) return 0;
        // Only the new exe cleans up. Under the old name, its own files stay in use.
        if (!string.Equals(Path.GetFileName(processPath), NewExeName, StringComparison.OrdinalIgnoreCase))
            return 0;

        var installDir = Path.GetDirectoryName(processPath)!;
        var removed = 0;
        foreach (var name in LegacyFiles)
        {
            var path = Path.Combine(installDir, name);
            // A file already gone is skipped and not counted.
            if (!File.Exists(path)) continue;

            try
            {
                File.Delete(path);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A locked file waits for the next launch instead of failing
                // this one.
            }
        }

        if (removed > 0) _logger?.Log(LogLevel.Information, $"Startup: removed {removed} leftover file(s) of the old exe.");
        return removed;
    }

    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    // Files of the old exe that may be left in the install folder.
    private static readonly string[] LegacyFiles =
    [
        LegacyExeName,
        "LordaNo.Desktop.dll",
        "LordaNo.Desktop.deps.json",
        "LordaNo.Desktop.runtimeconfig.json",
    ];
}
