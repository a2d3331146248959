using System;
using System.Linq;
using System.Threading;
using Avalonia;
using RalvoVo.ViewModels.Common;
using Velopack;

namespace RalvoVo;

internal static class Program
{
    // One OBVERA per user session; the name is shared by every copy of the program.
    private const string SingleInstanceName = "CalbeTor Song Manager 2 single instance";

    // How long a restarted instance waits for the old one to let go.
    private static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(30);

    // STA for the WScript.Shell COM call and Win32 OLE.
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's install, update and uninstall hooks run (and may exit) before anything else.
        VelopackApp.Build().Run();

        // Error reporting (Sentry) is not initialised: no address for it is known, so its
        // calls do nothing.

        using var guard = new Mutex(false, SingleInstanceName);
        if (!TakeGuard(guard, args.Contains(AppViewModel.RestartArgument)))
            return; // another instance is running; there is no channel to hand it anything

        // Released once: by a restart before it starts the new instance, or at exit.
        var held = true;
        AppViewModel.ReleaseSingleInstance = () =>
        {
            if (!held) return;
            held = false;
            guard.ReleaseMutex();
        };

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            AppViewModel.ReleaseSingleInstance();
        }
    }

    // A restarted instance waits for the one it replaces; any other start gives up at once.
    private static bool TakeGuard(Mutex guard, bool restarted)
    {
        try
        {
            return guard.WaitOne(restarted ? RestartWait : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner ended without letting go; the guard is ours now.
            return true;
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
