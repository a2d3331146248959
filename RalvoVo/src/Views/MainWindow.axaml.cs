/*
 * Restores the window's saved size and position when it loads, keeping it inside the screen's
 * working area, and turns every close into a cancel, an async save and teardown step, then a real
 * close or an app shutdown. The Closing handler, PrepareForExitAsync and CloseForSignOut all lead
 * into RunCloseWorkAsync and differ only in whether the app is exiting and whether the tray hint
 * may appear. _closeHandled is the shared gate: once it is set, Closing lets the next close go
 * through. The window title is built from the assembly's version and metadata attributes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Controls.ApplicationLifetimes;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.LocalTools;
using OBVERA.LocalTools.FileOperations;
using RalvoVo.ViewModels.Common;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace RalvoVo.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Once true, the Closing handler returns without cancelling, so the next Close or Shutdown
    /// really closes the window.
    /// </summary>
    private bool _closeHandled;
    private readonly ILoggingService? _logger;
    private readonly AppSettings? _appSettings;
    /// <summary>
    /// Set only by CloseForSignOut, and used to suppress the tray hint for that close.
    /// </summary>
    private bool _closingForSignOut;
    /// <summary>
    /// Set in OnClosed; after that, RunCloseWorkAsync skips the steps that read window geometry or
    /// its controls.
    /// </summary>
    private bool _isClosed;

    /// <summary>
    /// No logger or settings are stored here, so no geometry is restored and RunCloseWorkAsync
    /// returns at once.
    /// </summary>
    public MainWindow() { InitializeComponent(true); }

    public MainWindow(ILoggingService logger, AppSettings appSettings)
    {
        InitializeComponent();
        Title = BuildWindowTitle();

        Loaded += (_, _) =>
        {
            if (appSettings.FullScreen)
            {
                WindowState = WindowState.Maximized;
                Activate(); // give the maximized window keyboard focus
                return;
            }

            // Uses the screen containing the saved top-left corner, else the primary screen, else
            // any screen.
            Screen? targetScreen = Screens.ScreenFromPoint(new PixelPoint(appSettings.WindowLeft, appSettings.WindowTop))
                                    ?? Screens.Primary
                                    ?? Screens.All.FirstOrDefault();
            double persistedWidth = appSettings.WindowWidth;
            double persistedHeight = appSettings.WindowHeight;

            if (targetScreen is not null)
            {
                double scale = targetScreen.Scaling;
                PixelRect work = targetScreen.WorkingArea;

                // WorkingArea is in physical pixels, while Width and Height are not scaled, so
                // dividing converts it; for example, 1920 px at scaling 1.5 gives 1280.
                double screenWidth = work.Width / scale;
                double screenHeight = work.Height / scale;

                // Too small or exactly 1000x650: start at 80% of the working area.
                if (persistedWidth <= MinWidth || persistedHeight <= MinHeight
                    || (Math.Abs(persistedWidth - 1000) < 1 && Math.Abs(persistedHeight - 650) < 1))
                {
                    // For example, a 1280 by 720 working area gives 1024 by 576, unless MinWidth
                    // or MinHeight is larger.
                    persistedWidth = Math.Max(MinWidth, screenWidth * 0.8);
                    persistedHeight = Math.Max(MinHeight, screenHeight * 0.8);
                }

                // A saved size larger than the current screen is cut down to fit it.
                persistedWidth = Math.Min(persistedWidth, screenWidth);
                persistedHeight = Math.Min(persistedHeight, screenHeight);

                int unclampedLeft = appSettings.WindowLeft;
                int unclampedTop = appSettings.WindowTop;

                int finalLeft = unclampedLeft;
                int finalTop = unclampedTop;

                // Position is in pixels, so the width is scaled back before the test; for example,
                // a 1024-wide window at 1.5 spans 1536 px, and on a 1920 px area at X 0 it is
                // centred at (1920 - 1536) / 2 = 192.
                if (finalLeft < work.X || finalLeft + persistedWidth * scale > work.X + work.Width)
                {
                    finalLeft = (int)(work.X + (work.Width - persistedWidth * scale) / 2);
                }

                if (finalTop < work.Y || finalTop + persistedHeight * scale > work.Y + work.Height)
                {
                    finalTop = (int)(work.Y + (work.Height - persistedHeight * scale) / 2);
                }

                Position = new PixelPoint(finalLeft, finalTop);

            }
            else
            {
                // With no screen information, the saved position and size are applied unchanged.
                Position = new PixelPoint(appSettings.WindowLeft, appSettings.WindowTop);
            }

            Width = persistedWidth;
            Height = persistedHeight;

            Activate(); // give newly-positioned window keyboard focus
        };

        _logger = logger;
        _appSettings = appSettings;

        // Synchronous gate -> deferred async shutdown work -> complete the close externally.
        Closing += async (_, e) =>
        {
            if (_closeHandled) return;        // close request came from an app-driven path below

            var reason = e.CloseReason;
            // Any other reason, such as the user closing the window, is treated as closing to the
            // tray.
            bool exiting = reason == WindowCloseReason.ApplicationShutdown
                        || reason == WindowCloseReason.OSShutdown;

            e.Cancel = true;                  // gate the close; we complete it below
            try
            {
                await RunCloseWorkAsync(exiting, showTrayHint: !exiting && !_closingForSignOut);
            }
            finally
            {
                // This is in finally, so even if the close work throws, the gate is opened and the
                // close below still completes instead of being cancelled again.
                _closeHandled = true;
                // App-driven shutdown: ask the desktop lifetime to exit with a success code.
                if (exiting && Avalonia.Application.Current?.ApplicationLifetime
                        is IClassicDesktopStyleApplicationLifetime classic)
                {
                    classic.Shutdown(0);
                }
                else
                    Close();
            }
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        // Marked before the base call, so close work that runs later sees the window as gone.
        _isClosed = true;
        base.OnClosed(e);
    }

    // Sign-out: close without showing the tray hint.
    public void CloseForSignOut() { _closingForSignOut = true; Close(); }

    // The user chose Exit from the tray menu: run the shared save/dispose work once,
    // and mark the close as handled so the Closing gate above does not run it again.
    public async System.Threading.Tasks.Task PrepareForExitAsync()
    {
        // If the window has already closed, the work still runs, and RunCloseWorkAsync then skips
        // the geometry and tab steps.
        if (_closeHandled && !_isClosed) return; // hide-intercept or in-flight work already owns it
        _closeHandled = true;                    // later Close calls skip the Closing gate
        await RunCloseWorkAsync(exiting: true, showTrayHint: false);
    }

    private async Task RunCloseWorkAsync(bool exiting, bool showTrayHint)
    {
        // Only the parameterless constructor leaves these null, so a window built that way does no
        // close work.
        if (_logger == null || _appSettings == null)
        {
            return;
        }

        ILoggingService logger = _logger;
        AppSettings appSettings = _appSettings;

        // Geometry is read only while the window is still open.
        if (!_isClosed)
        {
            // Persist window geometry.
            appSettings.FullScreen = WindowState == WindowState.Maximized;
            appSettings.WindowWidth = Width;
            appSettings.WindowHeight = Height;
            appSettings.WindowTop = Position.Y;
            appSettings.WindowLeft = Position.X;
        }

        logger.Log(LogLevel.Information, exiting ? "Application is closing..." : "Closing to the tray...");

        // Cleaning happens only when the app is exiting, never when closing to the tray.
        bool clean = exiting && appSettings.CleanOnClosing;
        if (!clean)
        {
            // Skip for a clean close: the settings file is deleted below.
            appSettings.SaveSettingsToFile();
        }

        // The window content is expected to be a DialogHost wrapping a MainView; if it is not, the
        // steps that need them are skipped.
        var dialogHost = Content as DialogHostAvalonia.DialogHost;

        // The flag is saved before the dialog is awaited, so the hint appears at most once even if
        // showing it fails.
        if (showTrayHint && !appSettings.TrayHintShown)
        {
            appSettings.TrayHintShown = true;
            appSettings.SaveSettingsToFile();
            try { await ShowTrayHintAsync(); }
            catch (Exception ex) { logger.Log(LogLevel.Warning, "Tray hint failed: " + ex.Message); }
        }

        // The view model's own save is awaited before the active tab is torn down.
        MainViewModel? mvm = (dialogHost?.Content as MainView)?.DataContext as MainViewModel;
        if (mvm != null)
        {
            try { await mvm.OnWindowClosingAsync(); }
            catch (Exception ex) { logger.Log(LogLevel.Error, "Failed to save on close: " + ex.Message); }
        }

        // Synchronous tab teardown while the window is still open.
        if (!_isClosed)
        {
            MainView? mv = dialogHost?.Content as MainView;
            // The active tab is taken as the first UserControl among the logical children of the
            // CurrentTab control.
            var currentTab = mv?.FindControl<TransitioningContentControl>("CurrentTab");
            var activeView = currentTab?.GetLogicalChildren().OfType<UserControl>().FirstOrDefault();
            if (activeView is IClosableView closable)
            {
                try { closable.OnClose(); }
                catch (Exception ex) { logger.Log(LogLevel.Error, "Tab close failed: " + ex.Message); }
            }
        }

        if (clean)
        {
            logger.Log(LogLevel.Information, "User selected Clean On Closing ...");
            // Clear settings and caches so next launch is first-run.
            FileExtensions.DeleteFile(Constants.LogFilePath);
            FileExtensions.DeleteFile(Constants.SongsInfoPath);
            FileExtensions.DeleteFile(Constants.AppSettingsPath);
            FolderExtensions.DeleteDirectory(Constants.GridSettingsFolder, true);
            FolderExtensions.DeleteDirectory(Constants.AudioCacheFolder, true);
            FolderExtensions.DeleteDirectory(Constants.TaggerWorkingFolder, true);
            FolderExtensions.DeleteDirectory(Constants.CachePcPath, true);
            FolderExtensions.DeleteDirectory(Constants.SongPacksFolder, true);
            // This resets only the in-memory flag; nothing in this method saves the settings
            // again.
            appSettings.CleanOnClosing = false;
        }

        logger.Log(LogLevel.Information, exiting ? "Application closed normally ..." : "Closed to the tray.");
    }

    private async Task ShowTrayHintAsync()
    {
        // A small modal dialog centred on this window; the await ends when Got it is clicked or
        // the dialog is closed.
        var dialog = new Window
        {
            Title = "CalbeTor Song Manager 2",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var text = new TextBlock
        {
            Text = "OBVERA is still running in the system tray so it can keep monitoring your download folders.\n\n" +
                   "Click the tray icon to reopen this window, or right-click it and choose Exit to close OBVERA completely.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        var ok = new Button { Content = "Got it", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        ok.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 16, Children = { text, ok } };
        await dialog.ShowDialog(this);
    }

    // Strip the "+{sha}" suffix from the informational version; fall back to the assembly version when it's absent.
    internal static string BuildWindowTitle()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Falls back to the assembly version as major.minor.build, then to "0.0.0" when neither is
        // present.
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? asm.GetName().Version?.ToString(3) ?? "0.0.0";

        int plus = informational.IndexOf('+');
        // For example, "2.1.0+abc" becomes "2.1.0"; a version without '+' is used as is.
        string baseVersion = plus >= 0 ? informational[..plus] : informational;

        string? buildDate = TryGetBuildDate(asm);

        // The build-date part appears only when a BuildDate metadata attribute exists.
        return buildDate != null
            ? $"CalbeTor Song Manager 2 - v{baseVersion} - {buildDate} - BETA"
            : $"CalbeTor Song Manager 2 - v{baseVersion} - BETA";
    }

    // Build date stored in the assembly metadata, if any.
    private static string? TryGetBuildDate(Assembly asm) => asm.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value;
}
