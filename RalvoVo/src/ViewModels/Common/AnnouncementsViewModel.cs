using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Ignition;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace RalvoVo.ViewModels.Common;

/// <summary>
/// Manages the Ignition announcements: the full list bound by the bell flyout,
/// the critical subset shown as banners, 30-minute refresh, and dismissal.
/// </summary>
internal sealed partial class AnnouncementsViewModel : ObservableObject
{
    /// <summary>
    /// How often to refresh announcements.
    /// </summary>
    internal static readonly System.TimeSpan RefreshInterval = System.TimeSpan.FromMinutes(30);

    /// <summary>
    /// Fetch returns null on failure, and RefreshAsync then keeps the current lists.
    /// </summary>
    private readonly System.Func<CancellationToken, Task<List<ObveraAnnouncement>>> _fetch;
    private readonly System.Func<bool> _isLoggedIn;
    private readonly AnnouncementDismissals _dismissals;
    private readonly ILoggingService? _logger;

    private DispatcherTimer? _timer;
    /// <summary>
    /// This guard is not thread-safe, so refreshes are expected to start on the UI thread.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// Raised whenever any numeric count on this VM changes.
    /// </summary>
    internal event EventHandler? Changed;

    /// <summary>
    /// Every announcement from the last fetch.
    /// </summary>
    public ObservableCollection<AnnouncementItem> All { get; } = new();

    /// <summary>
    /// Non-dismissed critical announcements: the inline banners.
    /// </summary>
    public ObservableCollection<AnnouncementItem> Banners { get; } = new();

    public bool HasAny => All.Count > 0;

    public bool HasBanners => Banners.Count > 0;

    public int BannerCount => Banners.Count;

    public int OpenCount => All.Count(a => !a.IsDismissed);

    internal AnnouncementsViewModel(
        System.Func<CancellationToken, Task<List<ObveraAnnouncement>>> fetch,
        System.Func<bool> isLoggedIn,
        AppSettings settings,
        ILoggingService? logger = null,
        System.ComponentModel.INotifyPropertyChanged? user = null)
    {
        _fetch = fetch;
        _isLoggedIn = isLoggedIn;
        _dismissals = new AnnouncementDismissals(settings);
        _logger = logger;
        if (user is not null) user.PropertyChanged += OnUserChanged;
    }

    /// <summary>
    /// Start periodic refresh. Further calls do nothing.
    /// </summary>
    public void Start()
    {
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = RefreshInterval };
        // Ticks that fire while a refresh is still running are skipped by the _refreshing guard.
        _timer.Tick += async (_, _) => await RefreshAsync();
        _timer.Start();
        // first fetch shortly after launch rather than waiting 30 minutes
        DispatcherTimer.RunOnce(() => _ = RefreshAsync(), System.TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// A sign-in or sign-out refreshes the announcements at once.
    /// </summary>
    private void OnUserChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsLoggedIn")
        {
            // Post to UI thread since PropertyChanged might fire from background
            Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        }
    }

    /// <summary>
    /// Refresh now and rebuild Banners from non-dismissed criticals.
    /// Re-entrancy guarded with a bool.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            // When signed out, both lists are cleared and counts raised, and no fetch is made.
            if (!_isLoggedIn())
            {
                Apply(System.Array.Empty<ObveraAnnouncement>());
                return;
            }

            var announcements = await _fetch(ct);
            // An early return still reaches the finally block, so _refreshing is reset.
            if (announcements is null) return; // fetch failed, keep current state

            // forget stored ids that are no longer present upstream
            _dismissals.KeepOnly(announcements.Select(a => a.Id));
            Apply(announcements);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            _logger?.Log(LogLevel.Information, $"Announcements: refresh failed: {ex.Message}");
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void Apply(IReadOnlyList<ObveraAnnouncement> announcements)
    {
        // Every refresh rebuilds all items, so item instances held from an earlier fetch go stale.
        All.Clear();
        Banners.Clear();

        foreach (var a in announcements)
        {
            var item = new AnnouncementItem(a, _dismissals.IsDismissed(a.Id));
            All.Add(item);
            if (!item.IsDismissed && item.IsCritical)
            {
                Banners.Add(item);
            }
        }

        RaiseCounts();
    }

    [RelayCommand]
    private void Dismiss(AnnouncementItem? item)
    {
        if (item is null) return;
        _dismissals.Dismiss(item.Id);
        item.IsDismissed = true;
        // The item stays in All, shown dimmed, and only leaves the banner list.
        Banners.Remove(item);
        RaiseCounts();
    }

    /// <summary>
    /// Dismisses every announcement that is still open.
    /// </summary>
    internal void DismissAll()
    {
        // ToList takes a snapshot first, so IsDismissed can change while iterating.
        foreach (var item in All.Where(a => !a.IsDismissed).ToList())
        {
            _dismissals.Dismiss(item.Id);
            item.IsDismissed = true;
            Banners.Remove(item);
        }
        RaiseCounts();
    }

    [RelayCommand]
    private void OpenLink(AnnouncementItem? item)
    {
        if (item?.LinkUrl is not { } url) return;
        // server data, but still only ever open https
        if (!System.Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != System.Uri.UriSchemeHttps) return;
        try
        {
            OBVERA.Core.Utils.ProcessHelper.OpenUrl(uri.AbsoluteUri);
        }
        catch (System.Exception ex)
        {
            // Only the host is logged, not the full URL.
            _logger?.Log(LogLevel.Warning, $"Announcements: couldn't open {uri.Host}: {ex.Message}");
        }
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(HasAny));
        OnPropertyChanged(nameof(HasBanners));
        OnPropertyChanged(nameof(BannerCount));
        OnPropertyChanged(nameof(OpenCount));
        // Changed fires after the property notifications, once per batch, even when DismissAll
        // changed nothing.
        Changed?.Invoke(this, System.EventArgs.Empty);
    }
}
