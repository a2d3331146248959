/*
 * Sets up the Avalonia application. Initialize loads the XAML, sets the Semi theme locale, builds
 * a dependency-injection container, forwards log messages to Sentry, and stores the view locator
 * and the container in the app's templates and resources. For desktop lifetimes, startup then runs
 * a Windows-only cleanup, builds the root view model through the container, and disposes the
 * container on exit. The extension methods find that container by resource key, so they only work
 * after Initialize has stored it.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using RalvoVo.Services;
using RalvoVo.ViewModels.Common;
using RalvoVo.Views;
using Microsoft.Extensions.DependencyInjection;
using OBVERA.Core.Interfaces;
using Avalonia.Media;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Sentry;

namespace RalvoVo;

public class App : Application
{
    /// <summary>
    /// Null until Initialize builds it, and disposed when the desktop lifetime exits.
    /// </summary>
    ServiceProvider? _services;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        foreach (var theme in Styles.OfType<Semi.Avalonia.SemiTheme>())
        {
            theme.Locale = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        }

        var services = new ServiceCollection();
        services.AddCommonServices();
        services.LoadPluginDependencies();
        _services = services.BuildServiceProvider();

        // Surface warnings/errors to Sentry as breadcrumbs / events.
        var loggingService = _services.GetService<ILoggingService>();
        // Created once, so its state carries across every Error-level message the handler
        // receives.
        var reportLimiter = new OBVERA.LocalTools.ErrorReporting.ErrorReportLimiter(3);
        if (loggingService is not null)
        {
            loggingService.LogReceived += (level, message) =>
            {
                // Error is checked first because Error and above also pass the Warning test.
                // Warnings become breadcrumbs, and lower levels are dropped.
                if (level >= Microsoft.Extensions.Logging.LogLevel.Error)
                {
                    // Repeats of a message get the same fingerprint, so Sentry groups them and the
                    // limiter can decide per fingerprint.
                    var fingerprint = OBVERA.LocalTools.ErrorReporting.ErrorFingerprint.For(message);
                    if (reportLimiter.ShouldReport(fingerprint))
                        Sentry.SentrySdk.CaptureMessage(message, scope =>
                            scope.SetFingerprint(new[] { fingerprint }),
                            Sentry.SentryLevel.Error);
                }
                else if (level >= Microsoft.Extensions.Logging.LogLevel.Warning)
                {
                    Sentry.SentrySdk.AddBreadcrumb(message, level: Sentry.BreadcrumbLevel.Warning);
                }
            };
        }

        // Flush any plugin messages that were captured before the logger existed.
        if (loggingService is not null)
            PluginLoadReport.FlushTo(loggingService);

        // Lets view models be matched to views when they are shown.
        DataTemplates.Add(_services.GetRequiredService<ViewLocator>());
        // Keyed by the Type object, which is the key GetServiceProvider looks up.
        Resources[typeof(IServiceProvider)] = _services;
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing windows alone does not end the app; shutdown must be requested.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (OperatingSystem.IsWindows())
            {
                var legacyExeRedirect = new LegacyExeRedirect(
                    new WindowsShortcutStore(),
                    _services?.GetService<ILoggingService>());
                // A failed cleanup is only logged as a warning, and startup continues.
                try { legacyExeRedirect.CleanUp(Environment.ProcessPath); }
                catch (Exception ex)
                {
                    _services?.GetService<ILoggingService>()?.Log(
                        Microsoft.Extensions.Logging.LogLevel.Warning,
                        $"Startup: old-exe check failed: {ex.Message}");
                }
            }

            // Built through the container so its constructor dependencies are injected.
            DataContext = this.CreateInstance<AppViewModel>();

            // App-exit path: dispose the services.
            desktop.Exit += (_, _) =>
            {
                // Errors from disposal are ignored so the exit is not interrupted.
                try { _services?.Dispose(); } catch { /* swallow */ }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

}

static class ResourceHostExtensions
{
    /// <summary>
    /// Searches up the resource tree and throws if the provider was never stored under
    /// typeof(IServiceProvider).
    /// </summary>
    public static IServiceProvider GetServiceProvider(this Avalonia.Controls.IResourceHost control)
        => (IServiceProvider?)control.FindResource(typeof(IServiceProvider))
            ?? throw new Exception($"Expected service provider missing");

    public static T CreateInstance<T>(this Avalonia.Controls.IResourceHost control)
        => ActivatorUtilities.CreateInstance<T>(control.GetServiceProvider());
}
