using System;
using Avalonia.Threading;
using System.Threading;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// Debounce + flush for the plugins tab's inline text editors (download monitoring,
/// plugin&nbsp;settings, shared ignition cookies): every change calls
/// <see cref="Request"/>; the save runs once after the delay of quiet, and
/// <see cref="Flush"/> writes immediately when a focused field loses focus so a value is never
/// lost.
/// </summary>
/// <remarks>
/// <see cref="Request"/>, <see cref="Flush"/> and the debounce timer all run on the UI thread
/// (GUI rule). The time provider and post callback exist for tests (virtual clock,
/// synchronous dispatch); production uses timer-thread → UI-post, never a worker pool and never
/// fire-and-forget.
/// </remarks>
internal sealed class SettingsAutoSaver : IDisposable
{
    internal static readonly TimeSpan DefaultDelay = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Guards the pending flag and timer, which the timer thread's callback and the UI thread both
    /// reach.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Func<bool> _save;
    private readonly TimeSpan _delay;
    private readonly TimeProvider _time;
    private readonly Action<Action> _post;
    private ITimer? _timer;
    private bool _pending;

    public SettingsAutoSaver(Func<bool> save, TimeSpan? delay = null, TimeProvider? time = null, Action<Action>? post = null)
    {
        _save = save;
        _delay = delay ?? DefaultDelay;
        _time = time ?? TimeProvider.System;
        // The default posts to the Avalonia UI dispatcher so the save callback always runs on the
        // UI thread.
        _post = post ?? (a => Dispatcher.UIThread.Post(a));
    }

    /// <summary>Fires after every save the debounce timer or <see cref="Flush"/> performed, with its outcome.</summary>
    public event Action<bool>? Saved;

    /// <summary>Whether a save is scheduled but not yet written.</summary>
    public bool IsPending { get { lock (_gate) return _pending; } }

    /// <summary>Schedules a save to run after the delay from now; a burst of requests collapses into one save.</summary>
    public void Request()
    {
        lock (_gate)
        {
            _pending = true;
            // The timer is created once, parked with infinite due time, and reused; its callback
            // posts Flush to the UI thread rather than saving on the timer thread.
            _timer ??= _time.CreateTimer(_ => _post(() => Flush()), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // Rescheduling on every call restarts the quiet period, so requests at 0, 400 and 900
            // ms with a 600 ms delay save once, at about 1500 ms.
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Saves now if a save is pending, resetting the timer. Returns the save's outcome — false on a
    /// VM-level persist failure — which is true without saving when nothing was pending.
    /// </summary>
    public bool Flush()
    {
        lock (_gate)
        {
            // Nothing pending counts as success, so a focus-loss flush with no edits never reports
            // failure.
            if (!_pending) return true;

            // The flag is cleared and the timer parked inside the lock, so a timer callback
            // already posted finds nothing pending and returns true without saving twice.
            _pending = false;
            _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
        // The save and the event run outside the lock; a Request made during the save sets pending
        // again and schedules another save.
        var ok = _save();
        Saved?.Invoke(ok);
        return ok;
    }

    /// <summary>Stops and releases the debounce timer; it does not save a pending change.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // A later Request creates a fresh timer, because the field is reset to null here.
            _timer?.Dispose();
            _timer = null;
        }
    }
}
