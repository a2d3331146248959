/*
 * Holds the signed-in Ignition user and their notifications for UI binding, using the token store
 * to decide whether anyone is signed in. RefreshAsync loads the profile through the API client. It
 * clears the saved token when the API reports a rejection, then starts a background notification
 * fetch. The notification methods update the list and unread count from API replies. Property
 * changes are always raised on the Avalonia UI thread, so the methods can be awaited from any
 * thread.
 */
using System.Collections.Generic;
using OBVERA.Core.Interfaces;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Threading;

namespace OBVERA.LocalTools.Ignition;

public class IgnitionUserService : INotifyPropertyChanged
{
    private readonly IgnitionApiClient    _api;
    private readonly IgnitionTokenStorage _tokenStorage;
    private readonly ILoggingService      _logger;

    private IgnitionUser? _user;

    public event PropertyChangedEventHandler? PropertyChanged;

    public IgnitionUser? User { get => _user; private set { if (_user == value) return; _user = value; OnPropertyChanged(nameof(User)); } }
    private int _unreadNotificationCount;
    public int UnreadNotificationCount { get => _unreadNotificationCount; private set { if (_unreadNotificationCount == value) return; _unreadNotificationCount = value; OnPropertyChanged(nameof(UnreadNotificationCount)); } }
    private List<IgnitionNotification> _notifications = new();
    /// <summary>
    /// Unlike the other setters, this one raises a change every time, even when the same list is
    /// assigned.
    /// </summary>
    public List<IgnitionNotification> Notifications { get => _notifications; private set { _notifications = value; OnPropertyChanged(nameof(Notifications)); } }

    public IgnitionUserService(
        IgnitionApiClient    api,
        IgnitionTokenStorage tokenStorage,
        ILoggingService      logger)
    {
        _api          = api;
        _tokenStorage = tokenStorage;
        _logger       = logger;
    }

    /// <summary>
    /// Reads and decrypts the token file on every access, and has no change event of its own, so
    /// RefreshAsync raises one for it by name.
    /// </summary>
    public bool IsLoggedIn => _tokenStorage.GetToken() != null;

    public async Task RefreshAsync()
    {
        // With no token, all user state is reset locally and no API call is made.
        if (string.IsNullOrEmpty(_tokenStorage.GetToken()))
        {
            User = null;
            UnreadNotificationCount = 0;
            Notifications = new();
            OnPropertyChanged(nameof(IsLoggedIn));
            return;
        }

        // A null user without rejection, such as a network error, keeps the token so a later
        // refresh can retry.
        var (user, rejected) = await _api.GetUserProfileAsync();
        User = user;

        if (user is not null)
        {
            _logger.Log(Microsoft.Extensions.Logging.LogLevel.Information, $"Ignition user loaded: {user.Name}");
        }
        else if (rejected)
        {
            _tokenStorage.ClearToken();
            _logger.Log(Microsoft.Extensions.Logging.LogLevel.Warning,
                "Ignition rejected the saved sign-in - sign in again to reconnect.");
        }

        OnPropertyChanged(nameof(IsLoggedIn));

        // Update unread notification count in background
        if (user is not null)
            _ = RefreshNotificationsAsync();
    }

    public async Task RefreshNotificationsAsync()
    {
        try
        {
            var response = await _api.GetNotificationsAsync();
            // A null reply leaves the current list and count unchanged.
            if (response is not null)
            {
                Notifications = response.Data;
                UnreadNotificationCount = response.UnreadCount;
            }
        }
        catch (Exception ex)
        {
            _logger.Log(Microsoft.Extensions.Logging.LogLevel.Debug, $"Ignition notifications refresh failed: {ex.Message}");
        }
    }

    public async Task MarkReadAsync(string notificationId)
    {
        var ok = await _api.MarkNotificationReadAsync(notificationId);
        // Refetches instead of editing locally, so the count comes from the server.
        if (ok) await RefreshNotificationsAsync();
    }

    public async Task MarkAllReadAsync()
    {
        var ok = await _api.MarkAllNotificationsReadAsync();
        if (ok)
        {
            UnreadNotificationCount = 0;
            // Each entry gets the current UTC time as an ISO 8601 round-trip string, including
            // entries that were already read. The count is zeroed without asking the server.
            Notifications = Notifications.Select(n => n with { ReadAt = DateTime.UtcNow.ToString("o") }).ToList();
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // Raises directly when already on the UI thread; otherwise it queues the event there, so
        // handlers run later.
        if (Dispatcher.UIThread.CheckAccess()) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); return; }
        Dispatcher.UIThread.Post(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
    }
}
