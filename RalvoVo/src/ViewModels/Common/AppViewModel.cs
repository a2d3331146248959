using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Messages;
using OBVERA.Core.Policy;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Ignition;
using OBVERA.UserInterface;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using RalvoVo.Services;
using RalvoVo.Views;
using Microsoft.Extensions.Logging;

namespace RalvoVo.ViewModels.Common;

// Adapts the Ignition user service and API client to the notification
// source the views use.

internal sealed class IgnitionNotificationSource : IIgnitionNotificationSource
{
    private readonly IgnitionUserService _user;
    private readonly IgnitionApiClient _api;

    public IgnitionNotificationSource(IgnitionUserService user, IgnitionApiClient api)
    {
        _user = user;
        _api = api;
        _user.PropertyChanged += OnUserChanged;
    }

    public bool IsLoggedIn => _user.IsLoggedIn;

    public IReadOnlyList<IgnitionNotification> Notifications => _user.Notifications;

    public event EventHandler? Changed;

    private void OnUserChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these properties reach the views; other user-service changes do not raise Changed.
        if (e.PropertyName is nameof(IgnitionUserService.IsLoggedIn)
            or nameof(IgnitionUserService.Notifications)
            or nameof(IgnitionUserService.UnreadNotificationCount))
            Changed?.Invoke(this, EventArgs.Empty);
    }

    public Task RefreshNotificationsAsync() => _user.RefreshNotificationsAsync();
    public Task MarkReadAsync(string id) => _user.MarkReadAsync(id);
    public Task MarkAllReadAsync() => _user.MarkAllReadAsync();

    public Task<PaneResult<IgnitionReportsResponse>> GetReportsAsync(
        CancellationToken ct) => _api.GetMyCdlcReportsAsync(ct);

    public Task<PaneResult<IgnitionAchievementsResponse>> GetAchievementsAsync(
        CancellationToken ct) => _api.GetRecentAchievementsAsync(ct);

    public Task<bool> MarkAchievementsSeenAsync(CancellationToken ct)
        => _api.MarkAchievementsSeenAsync(ct);
}

public partial class AppViewModel : ViewModelBase, IRecipient<ReturnToLoginRequested>,
    IRecipient<RestartRequested>
{
    /// <summary>
    /// Passed when OBVERA restarts itself, so the new instance can wait for
    /// the old one to let go of the single-instance guard first.
    /// </summary>
    public const string RestartArgument = "--obvera-restart";

    /// <summary>
    /// Set by the program. Releases the single-instance guard before a
    /// restart so the new instance does not see the old one still running.
    /// </summary>
    public static Action? ReleaseSingleInstance { get; set; }

    private MainWindow? _mainWindow;
    private bool _isMainWindowClosed;
    private StartupGateWindow? _gateWindow;

    private readonly ILoggingService _logger;
    private readonly AppSettings _appSettings;
    private readonly IgnitionAuthService? _ignitionAuth;
    private readonly IgnitionUserService? _ignitionUsers;
    private readonly IHttpClientFactory? _httpClientFactory;
    private readonly VelopackUpdateService? _velopack;

    /// <summary>
    /// Builds the application window. Called once the startup gate is passed,
    /// or when the window has to be rebuilt.
    /// </summary>
    private void CreateMainWindow()
    {
        _mainWindow = new MainWindow(_logger, _appSettings);
        _mainWindow.Closed += MainWindow_Closed;
        _isMainWindowClosed = false;

        // Registering as the desktop main window lets the lifetime treat it as the application
        // window.
        if (Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = _mainWindow;
    }

    private void MainWindow_Closed(object? sender, EventArgs e) => _isMainWindowClosed = true;

    public AppViewModel(ILoggingService logger,
        AppSettings appSettings,
        IgnitionAuthService? ignitionAuth = null,
        IgnitionUserService? ignitionUsers = null,
        IHttpClientFactory? httpClientFactory = null,
        IMessenger? messenger = null,
        VelopackUpdateService? velopack = null,
        IgnitionTokenStorage? ignitionTokens = null)
    {
        _appSettings = appSettings;
        _logger = logger;
        _ignitionAuth = ignitionAuth;
        _ignitionUsers = ignitionUsers;
        _httpClientFactory = httpClientFactory;
        _velopack = velopack;

        messenger?.Register<ReturnToLoginRequested>(this);
        messenger?.Register<RestartRequested>(this);

        // Stored settings get read before any token is taken off the stored
        // copy, so the exit save cannot overwrite the session. The saved
        // settings also decide whether the gate is shown.
        try
        {
            // Skipped when already loaded, so settings changed earlier in start-up are not
            // replaced by the file.
            if (!appSettings.IsLoaded)
                appSettings.LoadFromFile(Constants.AppSettingsPath, false);
        }
        catch (Exception ex)
        {
            logger.Log(LogLevel.Warning, $"Could not load settings before the startup gate: {ex.Message}");
        }

        // A release without this session's auth is treated as a signed-out
        // release, so the user is sent to sign in again rather than kept in
        // an account the build cannot refresh.
        var nowLoggedOut = false;
        if (ignitionTokens != null)
        {
            // Runs after the settings load, so the logout it records is written into loaded
            // settings and survives the exit save.
            nowLoggedOut = IgnitionRelogin.Apply(
                appSettings,
                () => ignitionTokens.GetToken() != null,
                ignitionTokens.ClearToken);
            if (nowLoggedOut)
                logger.Log(LogLevel.Information, "Startup: logged out for Ignition re-login v1.");
        }

        // Checked after any logout above, so a session just cleared counts as signed out when the
        // policy decides on the gate.
        if (ReleasePolicy.NeedsGate(appSettings, ignitionUsers?.IsLoggedIn ?? false))
        {
            var gate = new StartupGateViewModel(appSettings, ignitionAuth, ignitionUsers,
                httpClientFactory, logger, nowLoggedOut);
            if (!gate.IsFinished)
            {
                ShowGate(gate);
                // Returns without a main window; it is built in GateWindow_Closed only once the
                // gate is satisfied.
                return;
            }
        }

        // A warm start trusts the stored session without the gate; its profile is loaded as the
        // gate's sign-in loads it.
        _ = ignitionUsers?.RefreshAsync();
        CreateMainWindow();
        ShowWindow();
    }

    /// <summary>
    /// Shows the startup gate. The main window is only built once the gate
    /// has been satisfied, so an account that has to change cannot have the
    /// application running against the old one.
    /// </summary>
    private void ShowGate(StartupGateViewModel gate)
    {
        _gateWindow = new StartupGateWindow(gate);
        _gateWindow.Abandoned += () =>
        {
            _logger.Log(LogLevel.Information, "Startup gate not completed - shutting down.");
            ExitApplication();
        };
        _gateWindow.Closed += GateWindow_Closed;
        _gateWindow.Show();
    }

    /// <summary>
    /// A release that changes account behaviour has to bring the user back
    /// to sign-in mid-session, not be checked only at the next start.
    /// </summary>
    public void Receive(ReturnToLoginRequested message)
    {
        // Posted because the message may arrive off the UI thread, and windows can only be made or
        // closed there.
        Dispatcher.UIThread.Post(() =>
        {
            // An open gate means sign-in is already in progress, and a second gate would orphan
            // the first window's handlers. Passing loggedIn false asks whether the release policy
            // would gate a signed-out user.
            if (_gateWindow != null || !ReleasePolicy.NeedsGate(_appSettings, isLoggedIn: false))
                return;

            var gate = new StartupGateViewModel(_appSettings, _ignitionAuth, _ignitionUsers,
                _httpClientFactory, _logger, loggedOutForUpdate: false);
            // A gate that is already finished needs no sign-in, so the main window is left
            // running.
            if (gate.IsFinished)
                return;

            _logger.Log(LogLevel.Information, "Signed out - returning to the sign-in gate.");
            // The main window is closed rather than hidden. Otherwise signing
            // out did nothing visible and the account kept driving the app.
            _mainWindow?.CloseForSignOut();
            ShowGate(gate);
        });
    }

    [RelayCommand]
    private void ShowWindow()
    {
        // While a gate is open it stays in front and no main window is built, so the tray cannot
        // bypass sign-in.
        if (_gateWindow != null)
        {
            _gateWindow.Activate();
            return;
        }

        // A window taken apart by a sign-in has to be rebuilt before it can
        // be brought back at all.
        if (_mainWindow == null || _isMainWindowClosed)
            CreateMainWindow();

        // Only filled when empty, so a window the lifetime already holds is not swapped out.
        if (Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop && desktop.MainWindow == null)
            desktop.MainWindow = _mainWindow;

        // Restored to Normal first so a minimised window does not come back minimised.
        _mainWindow!.WindowState = Avalonia.Controls.WindowState.Normal;
        _mainWindow.Show();
        _mainWindow.BringIntoView();
        _mainWindow.Focus();
    }

    [RelayCommand]
    private void ToggleWindowVisibility()
    {
        // A missing or closed window goes through ShowWindow, which rebuilds it and respects an
        // open gate.
        if (_mainWindow == null || _isMainWindowClosed)
        {
            ShowWindow();
            return;
        }

        // A visible window is hidden rather than closed, so it keeps its state and can be shown
        // again without a rebuild.
        if (_mainWindow.IsVisible)
        {
            _mainWindow.Hide();
            return;
        }

        _mainWindow.Show();
        _mainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
        _mainWindow.BringIntoView();
        _mainWindow.Focus();
    }

    /// <summary>
    /// Restart from something that cannot hold the shut-down task - the
    /// message is delivered on the UI thread and nothing awaits it.
    /// </summary>
    public void Receive(RestartRequested message)
    {
        Dispatcher.UIThread.Post(() => _ = ShutDownAsync(restart: true));
    }

    [RelayCommand]
    private Task ExitApplication() => ShutDownAsync(restart: false);

    private bool _exiting;

    private async Task ShutDownAsync(bool restart)
    {
        // The flag is set and never cleared, so a second exit or restart request during the save
        // is dropped, and the first request's restart choice wins.
        if (_exiting) // a re-entrant call would double-start the replacement
            return;
        _exiting = true;

        try
        {
            if (_mainWindow != null)
                await _mainWindow.PrepareForExitAsync();
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"Save before exit failed: {ex.Message}");
        }
        finally
        {
            // After the save before exit has run, before the application
            // shuts down.
            if (restart)
                StartAgain();

            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
    }

    /// <summary>
    /// Brings the application back after a self-update. A Velopack install is
    /// restarted through its own launcher; anywhere else OBVERA starts its own
    /// executable again. Only called from shut-down, after the save before exit.
    /// </summary>
    private void StartAgain()
    {
        try
        {
            // When the update service restarts the app itself, the own-executable start below is
            // skipped so two instances are not launched.
            if (_velopack?.ApplyAndRestart() == true)
                return;

            var path = Environment.ProcessPath;
            // ProcessPath can be null, for example when the host process path cannot be found; the
            // app then just closes.
            if (path is null)
            {
                _logger.Log(LogLevel.Warning, "Restart: no process path, closing without starting again.");
                return;
            }
            _logger.Log(LogLevel.Information, "Restarting.");

            // Let go of the single-instance guard first, so the replacement
            // does not start, see the old one still running, and exit.
            ReleaseSingleInstance?.Invoke();

            // RestartArgument tells the new instance it may have to wait for the old one to exit.
            Process.Start(new ProcessStartInfo(path, RestartArgument) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"Restart failed: {ex.Message}");
        }
    }

    private void GateWindow_Closed(object? sender, EventArgs e)
    {
        // Read before the field is cleared; the Abandoned handler has already started shut-down
        // for an unsatisfied gate, so opening a window here would race it.
        var satisfied = _gateWindow?.Satisfied == true;
        _gateWindow = null;

        // An abandoned gate shuts the application down itself; only a
        // satisfied gate goes on to open the main window.
        if (!satisfied)
            return;

        CreateMainWindow();
        ShowWindow();
    }
}
