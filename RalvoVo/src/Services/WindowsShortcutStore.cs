using System.IO;
using System.Runtime.Versioning;

namespace RalvoVo.Services;

/// <summary>
/// Reads and rewrites .lnk files through the WScript.Shell COM object, which
/// every Windows ships. That keeps documents/icons/arguments intact in a way
/// hand-editing the shell-link binary format would not.
///
/// Shortcuts are bound late (dynamic): no COM interop assembly is referenced.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsShortcutStore : IShortcutStore
{
    public IEnumerable<string> FindShortcuts()
    {
        // User and all-users desktops, the Start menu programs folder and pinned taskbar items. A
        // folder unknown on this machine comes back empty and is filtered out below.
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar"),
        };

        foreach (var root in roots.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)))
        {
            IEnumerable<string> found;
            // ToList walks the whole tree inside the try. An access error then skips just this
            // root instead of surfacing in the caller's loop, since a yield cannot sit in a try
            // with a catch.
            try { found = Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories).ToList(); }
            catch (Exception) { continue; }

            foreach (var path in found)
                yield return path;
        }
    }

    public string? GetTarget(string shortcutPath)
    {
        var shell = Open(shortcutPath);
        // Null when WScript.Shell is not registered.
        return shell is null ? null : (string)((dynamic)shell).TargetPath;
    }

    public void SetTarget(string shortcutPath, string target, string? workingDirectory)
    {
        var shell = Open(shortcutPath);
        if (shell is null) return;

        dynamic s = shell;
        s.TargetPath = target;
        s.WorkingDirectory = workingDirectory;
        // Nothing reaches the .lnk file on disk until Save.
        s.Save();
    }

    private static object? Open(string shortcutPath)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type is null) return null;

        dynamic shell = Activator.CreateInstance(type)!;
        return shell.CreateShortcut(shortcutPath);
    }
}
