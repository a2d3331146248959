using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using OBVERA.Core.Interfaces;
using RalvoVo.Services;
using RalvoVo.ViewModels.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace LordaNo;

public class App : Application
{
    // The executable started when no redirect takes place.
    private const string NewExeName = "CalbeTor Song Manager 2.exe";

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Dependencies are resolved from the application folder.
            AssemblyLoadContext.Default.Resolving += LoadFromAppFolder;

            // Args can be null, so an empty array is used to keep the later steps uniform.
            string[] args = desktop.Args ?? [];

            // Try to redirect the existing shortcuts; if that does not happen or fails,
            // start the new executable instead.
            try
            {
                // A false result means nothing was redirected, so the new executable still starts.
                if (!Redirect(args))
                    StartNewExe(args);
            }
            catch (Exception)
            {
                // Any exception from the redirect falls back to the same launch.
                StartNewExe(args);
            }

            // Close without ever showing a window.
            Dispatcher.UIThread.Post(() => desktop.Shutdown());
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static Assembly? LoadFromAppFolder(AssemblyLoadContext context, AssemblyName name)
    {
        string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
        // Returning null leaves the assembly unresolved so the default loader's failure stands.
        return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
    }

    // Never inlined, so the referenced assemblies are only loaded once the
    // Resolving hook above is registered.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool Redirect(string[] args) =>
        OperatingSystem.IsWindows()
        && new LegacyExeRedirect(new WindowsShortcutStore(), null).TryRedirect(Environment.ProcessPath, args);

    private static void StartNewExe(string[] args)
    {
        try
        {
            string exe = Path.Combine(AppContext.BaseDirectory, NewExeName);
            // Without the new build there is nothing to start, and the launcher simply closes.
            if (!File.Exists(exe)) // no new build here
                return;

            // Mark the launch as a restart and pass the original arguments on.
            var start = new ProcessStartInfo(exe) { UseShellExecute = false };
            start.ArgumentList.Add(AppViewModel.RestartArgument);
            // The marker is dropped from the incoming arguments and added once in front, so it
            // appears exactly once however often the launch is chained.
            foreach (string arg in args.Where(a => a != AppViewModel.RestartArgument))
                start.ArgumentList.Add(arg);
            // Start failures are swallowed, so the launcher always reaches shutdown.
            Process.Start(start);
        }
        catch (Exception)
        {
        }
    }
}
