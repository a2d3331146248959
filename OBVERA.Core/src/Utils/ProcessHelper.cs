using System.Diagnostics;
using System.Runtime.InteropServices;

namespace OBVERA.Core.Utils;

public static class ProcessHelper
{
    public static void OpenUrl(string url)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Shell execute lets Windows choose the default handler for the URL.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // ArgumentList passes the URL as a single argument with no manual quoting.
            Process.Start(new ProcessStartInfo("open") { UseShellExecute = false, ArgumentList = { url } });
        }
        else
        {
            Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { url } });
        }
    }

    /// <summary>
    /// Opens the specified folder in the OS file manager.
    /// </summary>
    public static void OpenFolder(string folderPath)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
                ArgumentList = { folderPath }
            });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            Process.Start(new ProcessStartInfo("open")
            {
                UseShellExecute = false,
                ArgumentList = { folderPath }
            });
        }
        else
        {
            Process.Start(new ProcessStartInfo("xdg-open")
            {
                UseShellExecute = false,
                ArgumentList = { folderPath }
            });
        }
    }

    /// <summary>
    /// Opens the OS file manager with the given file focused: Windows 'explorer.exe /select,'.
    /// The argument must travel as one token, otherwise explorer.exe parses the folder and the file
    /// as two entries.
    /// </summary>
    public static void RevealInFileManager(string filePath)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Only the path is quoted, so the whole /select,"path" text stays one token.
            Process.Start("explorer.exe", $"/select,\"{filePath}\"");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // The -R flag makes open reveal the file in Finder rather than open it.
            Process.Start(new ProcessStartInfo("open")
            {
                UseShellExecute = false,
                ArgumentList = { "-R", filePath }
            });
        }
        else
        {
            // xdg has no portable file-focus operation, so this case falls back to opening the
            // containing folder in the default file manager.
            string dir = Path.GetDirectoryName(filePath) ?? filePath;
            // GetDirectoryName returns null for a root path; in that case the path itself is
            // opened.
            Process.Start(new ProcessStartInfo("xdg-open")
            {
                UseShellExecute = false,
                ArgumentList = { dir }
            });
        }
    }

    public static string GetRocksmithExecutableName()
    {
        if (!OperatingSystem.IsWindows()) return "Rocksmith2014";

        return "Rocksmith2014.exe";
    }

    public static bool IsRocksmithRunning()
    {
        // GetProcessesByName takes the name without ".exe", so the bare name is used on every
        // platform.
        return IsProcessRunning("Rocksmith2014");
    }

    public static bool IsProcessRunning(string processName)
    {
        try
        {
            Process[] processes = Process.GetProcessesByName(processName);
            // Only the count is needed, so each Process handle is released right away.
            foreach (Process p in processes) p.Dispose();
            return processes.Length > 0;
        }
        catch (Exception)
        {
            // Any failure to enumerate processes is reported as not running.
            return false;
        }
    }
}
