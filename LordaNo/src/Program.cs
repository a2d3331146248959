using System;
using Avalonia;

namespace LordaNo;

internal static class Program
{
    // STA for the WScript.Shell COM call the shortcut redirect makes.
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
}
