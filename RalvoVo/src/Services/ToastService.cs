using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using OBVERA.Core;

namespace RalvoVo.Services;

/// <summary>A toast as it was raised, kept for the notification center.</summary>
internal sealed record ToastRecord(
    NotificationKind Kind,
    string Title,
    string? Message,
    NotificationType Type,
    DateTimeOffset At);

/// <summary>
/// Raises in-app toasts. Every one is recorded, even those held back by preferences or the game
/// pause.
/// </summary>
internal sealed class ToastService
{
    private readonly NotificationPreferences? _prefs;
    private WindowNotificationManager? _manager;
    private TopLevel? _host;

    /// <summary>Per-kind toast switches and the game pause come from the settings.</summary>
    public ToastService(AppSettings settings) => _prefs = new NotificationPreferences(settings);

    /// <summary>The last 20 raised, in order, for tests to inspect.</summary>
    internal List<(string Title, string? Message, NotificationType Type)> Shown { get; } = [];

    /// <summary>How many notifications were recorded but not popped.</summary>
    internal int Held { get; private set; }

    /// <summary>Overridable probe so the pause rule is testable without a live game.</summary>
    internal Func<bool> IsRocksmithRunning { get; set; } = RocksmithProcess.IsRunning;

    /// <summary>
    /// Raised for everything that gets raised, toasted or not; this is what
    /// feeds the notification center.
    /// </summary>
    internal event Action<ToastRecord>? Recorded;

    /// <summary>
    /// Until this runs nothing pops, though Show still records. Attaching the same TopLevel again
    /// keeps the current manager; a different one replaces it.
    /// </summary>
    public void Attach(TopLevel topLevel)
    {
        if (topLevel is null || ReferenceEquals(topLevel, _host)) return;
        _host = topLevel;
        _manager = new WindowNotificationManager(topLevel)
        {
            Position = NotificationPosition.BottomRight,
            MaxItems = 3,
        };
    }

    public void Show(string title, string? message = null, NotificationType type = NotificationType.Information)
        => Show(NotificationKind.AppActivity, title, message, type);

    internal void Show(NotificationKind kind, string title, string? message = null, NotificationType type = NotificationType.Information)
    {
        // Callers may be off the UI thread; post back onto it.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-entering on the UI thread keeps Shown, Held and Recorded touched from that thread
            // only.
            Dispatcher.UIThread.Post(() => Show(kind, title, message, type));
            return;
        }

        Shown.Add((title, message, type));
        // Drops the oldest entry, so at most 20 are kept.
        if (Shown.Count > 20) Shown.RemoveAt(0);

        // Fires before the pop decision, so held notifications reach the center too.
        Recorded?.Invoke(new ToastRecord(kind, title, message, type, DateTimeOffset.Now));

        if (!ShouldPop(kind, type))
        {
            Held++;
            return;
        }

        // Errors linger for 10 seconds, everything else for 5.
        _manager?.Show(new Notification(
            title,
            message,
            type,
            expiration: type == NotificationType.Error ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(5)));
    }

    internal bool ShouldPop(NotificationKind kind, NotificationType type)
    {
        // Without preferences every notification pops.
        if (_prefs is null) return true;

        // Errors skip the per-kind toast switch but still pause while the game runs.
        if (type != NotificationType.Error && !_prefs.Toast(kind)) return false;

        // The game is only probed when pausing is on.
        return !(_prefs.PauseWhileRocksmith && IsRocksmithRunning());
    }
}
