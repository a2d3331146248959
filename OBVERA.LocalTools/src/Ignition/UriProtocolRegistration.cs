using System.Diagnostics;
using System.Runtime.Versioning;
using System.IO;
using Microsoft.Win32;

namespace OBVERA.LocalTools.Ignition;

/// <summary>
/// Registers the calbetor:// protocol handler on startup:
/// - Windows: registry keys under HKCU\Software\Classes\calbetor
/// - Linux: .desktop + MIME association
/// </summary>
public static class UriProtocolRegistration
{
    public const string Scheme = "calbetor";
    public const string CallbackPath = "auth/callback";

    public static string CallbackUrl => $"{Scheme}://{CallbackPath}";

    /// <summary>
    /// Register this process as the protocol handler for calbetor://.
    /// Safe to call on every startup - only writes when exe path changes.
    /// </summary>
    public static void RegisterIfNeeded()
    {
        var exePath = GetExePath();
        if (string.IsNullOrEmpty(exePath)) return;

        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                RegisterWindows(exePath);
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                RegisterLinux(exePath);
            }
        }
        catch
        {
            // Best effort - don't crash the app
        }
    }

    [SupportedOSPlatform("windows")]
    private static void RegisterWindows(string exePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");
        if (key is null) return;

        // Check if already registered with correct path
        using var commandKey = key.OpenSubKey(@"shell\open\command");
        var currentValue = commandKey?.GetValue("") as string;
        // The path is quoted so a path with spaces stays one argument, and "%1" passes the URI
        // through as a single argument.
        var expected = $"\"{exePath}\" \"%1\"";

        // Only the command value is compared. If it matches, the protocol keys are not rewritten.
        if (currentValue == expected)
            return; // Already correct

        key.SetValue("", "URL:CalbeTor Protocol");
        // An empty "URL Protocol" value is what marks this key as a URL scheme handler on Windows.
        key.SetValue("URL Protocol", "");

        using var command = key.CreateSubKey(@"shell\open\command");
        if (command is null) return;
        command.SetValue("", expected);
    }

    private static void RegisterLinux(string exePath)
    {
        var localShare = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "applications");
        Directory.CreateDirectory(localShare);

        var desktopPath = Path.Combine(localShare, $"{Scheme}-handler.desktop");
        // The path is quoted in Exec, so a path that contains spaces stays one argument.
        var desktopContent = $"[Desktop Entry]\r\nType=Application\r\nName=CalbeTor Song Manager\r\nExec=\"{exePath}\" %u\r\nStartupNotify=false\r\nMimeType=x-scheme-handler/{Scheme};\r\nNoDisplay=true";

        // Only the Exec line is checked, so the file is rewritten only when the executable path
        // changes.
        if (File.Exists(desktopPath) && File.ReadAllText(desktopPath).Contains($"Exec=\"{exePath}\" %u"))
            return; // Already installed

        File.WriteAllText(desktopPath, desktopContent);

        // Register as MIME handler (stay non-blocking)
        try
        {
            var psi = new ProcessStartInfo("xdg-mime");
            foreach (var arg in new[] { "default", $"{Scheme}-handler.desktop", $"x-scheme-handler/{Scheme}" })
                psi.ArgumentList.Add(arg);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;

            var proc = Process.Start(psi);
            // The wait is capped at 5 s so startup cannot hang on xdg-mime. The process handle is
            // not disposed.
            proc?.WaitForExit(5000);
        }
        catch
        {
            // xdg-mime not available - desktop file alone may still work
        }
    }

    private static string? GetExePath()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }
}
