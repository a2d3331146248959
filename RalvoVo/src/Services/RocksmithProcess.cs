using System.Diagnostics;

namespace RalvoVo.Services;

/// <summary>
/// Is the game itself running. Only asks the OS for the processes by name;
/// nothing here writes to the game, starts it, or attaches to it.
/// </summary>
internal static class RocksmithProcess
{
    public static bool IsRunning()
    {
        try
        {
            // The name carries no ".exe", because process names never include the extension.
            var found = Process.GetProcessesByName("Rocksmith2014");
            // Only the count is used, so every handle is released at once.
            foreach (var p in found) p.Dispose();
            return found.Length > 0;
        }
        catch
        {
            // A failed process enumeration counts as not running, so the
            // toast still shows.
            return false;
        }
    }
}
