/*
 * Exposes login state and a read-only notification list, and raises Changed to signal updates. It
 * marks notifications read one at a time or all at once, and fetches reports and achievements as
 * cancellable PaneResult values.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OBVERA.LocalTools.Ignition;

namespace RalvoVo.ViewModels.Common;

internal interface IIgnitionNotificationSource
{
    bool IsLoggedIn { get; }

    IReadOnlyList<IgnitionNotification> Notifications { get; }

    event EventHandler? Changed;

    Task RefreshNotificationsAsync();
    Task MarkReadAsync(string id);
    Task MarkAllReadAsync();

    Task<PaneResult<IgnitionReportsResponse>> GetReportsAsync(CancellationToken ct);
    Task<PaneResult<IgnitionAchievementsResponse>> GetAchievementsAsync(CancellationToken ct);
    /// <summary>
    /// Returns only a bool for success, unlike the PaneResult fetches above.
    /// </summary>
    Task<bool> MarkAchievementsSeenAsync(CancellationToken ct);
}
