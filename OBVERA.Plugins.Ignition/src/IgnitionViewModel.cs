using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Interfaces.Ui;
using OBVERA.Core.Messages;
using OBVERA.LocalTools.Ignition;
using OBVERA.UserInterface;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.Ignition;

/// <summary>
/// The Ignition page, one surface for updates, what's saved on Ignition, and songs in
/// your library by charters with more on Ignition.
/// </summary>
internal partial class IgnitionViewModel : ViewModelBase, IActivatable
{
    private readonly Func<DateTimeOffset> _now = () => DateTimeOffset.Now;
    public const int UpdatesTab = 0;
    public const int SavedTab = 1;
    public const int RecommendedTab = 2;
    public const int OnlyInLibraryTab = 3;
    public const int MatchedTab = 4;

    // Open all writes one browser tab per song now, so it should say how much it is about to do.
    public const int OpenAllConfirmThreshold = 10;
    private const int RailSize = 5;

    private readonly IIgnitionPageBackend _backend;
    private readonly IMessenger _messenger;
    private readonly IDialogService _dialogs;
    private readonly ILoggingService _logger;
    private readonly AppSettings _settings;

    private int _refreshSeq;
    private CancellationTokenSource _refreshCts;
    private string _shownQuery = "";
    private List<int> _lastIgnoredIds = new();
    private List<UpdateRow> _allUpdates = new();

    /// <summary>
    /// True while SelectedTab is being restored from settings, so the restore does not
    /// rewrite the value it just read.
    /// </summary>
    private bool _restoring;

    /// <summary>
    /// True while the last failed run was a sync, so the panel's Try again runs a sync
    /// rather than only reading the lists back.
    /// </summary>
    private bool _retrySync;

    public ObservableCollection<IgnitionTab> Tabs { get; } = new();

#region UpdatesAvailable
    [ObservableProperty]
    private ObservableCollection<UpdateRow> _updates = new();

    /// <summary>
    /// Set when the lookup the updates list depends on failed outright, so the empty
    /// state can say the check did not run instead of claiming you are up to date.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UpdatesEmptyText))]
    private bool _updatesCheckFailed;
#endregion

    [ObservableProperty]
    private bool _isSignedIn;

    [ObservableProperty]
    private bool _hasCatalog;

    public bool IsSignedOut => !IsSignedIn;
    public bool CanSync => IsSignedIn && !IsSyncing;

    [ObservableProperty]
    private DateTimeOffset? _catalogSyncedAt;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isSyncing;

    [ObservableProperty]
    private string _syncProgressText = "";

    [ObservableProperty]
    private string _errorText;

    [ObservableProperty]
    private string _filterText = "";

    [ObservableProperty]
    private string _undoIgnoreText;

    public bool HasUndoIgnore => !string.IsNullOrEmpty(UndoIgnoreText);

    /// <summary>
    /// Says how many updates Ignition has for charts in the Ignition collection that are
    /// not in the library, and so are not listed. Null when there are none.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotInLibraryText))]
    private string _notInLibraryText;

    public bool HasNotInLibraryText => !string.IsNullOrEmpty(NotInLibraryText);

    /// <summary>
    /// Swaps the Updates list for the ignored versions.
    /// </summary>
    [ObservableProperty]
    private bool _showIgnored;

    /// <summary>
    /// While on, Updates also lists the rows that still need confirming. Off by default,
    /// so only confirmed matches show as updates until the person asks for the rest.
    /// </summary>
    [ObservableProperty]
    private bool _showUnconfirmed;

    [ObservableProperty]
    private int _selectedTab;

    [ObservableProperty]
    private ObservableCollection<RemoteRow> _saved = new();

    /// <summary>
    /// The first RailSize rows of Saved. Kept as a second collection rather than bound
    /// to Saved directly because ListBox has no MaxItems.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<RemoteRow> _savedPreview = new();

    [ObservableProperty]
    private ObservableCollection<RemoteRow> _recommended = new();

    [ObservableProperty]
    private bool _recommendationsEmpty;

    /// <summary>
    /// Why the recommendations came back empty, when there is something to say.
    /// Null when the panel was empty from the start, which is a normal answer.
    /// </summary>
    [ObservableProperty]
    private string _recommendationsMessage;

    [ObservableProperty]
    private bool _favoritesLoaded;

    [ObservableProperty]
    private ObservableCollection<LocalRow> _onlyInLibrary = new();

    // What the Only in your library and Matched tabs show. OnlyInLibrary and Matched stay
    // whole; the lists the tabs and counts read from are the filtered copies.
    [ObservableProperty]
    private ObservableCollection<LocalRow> _shownOnlyInLibrary = new();

    [ObservableProperty]
    private ObservableCollection<MatchedRow> _shownMatched = new();

    /// <summary>
    /// The library songs the catalog already covers. These are not updates - there is nothing
    /// to download.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MatchedRow> _matched = new();

    /// <summary>
    /// The ignored versions, shown in place of Updates while ShowIgnored is on.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<IgnoredRow> _ignored = new();

    public bool IsUpdatesTab => SelectedTab == UpdatesTab;
    public bool IsSavedTab => SelectedTab == SavedTab;
    public bool IsRecommendedTab => SelectedTab == RecommendedTab;
    public bool IsOnlyInLibraryTab => SelectedTab == OnlyInLibraryTab;
    public bool IsMatchedTab => SelectedTab == MatchedTab;

    public string FilterCountText =>
        IsMatchedTab
            ? $"{ShownMatched.Count:N0} of {Matched.Count:N0}"
            : $"{ShownOnlyInLibrary.Count:N0} of {OnlyInLibrary.Count:N0}";

    public int SavedCount => Saved.Count;
    public string OpenAllText => $"Open all {Updates.Count} on Ignition";
    public string IgnoreAllText => $"Ignore all {Updates.Count}";

    /// <summary>
    /// How many current updates still need confirming. Counted from the full list, not
    /// the shown one: while they are hidden, counting the shown list would hide the
    /// toggle that brings them back.
    /// </summary>
    public int UnconfirmedCount => _allUpdates.Count(r => r.Item.NeedsConfirmation);

    public bool HasUnconfirmed => UnconfirmedCount > 0;
    public string UnconfirmedToggleText =>
        ShowUnconfirmed ? $"Hide {UnconfirmedCount:N0} unconfirmed" : $"Show {UnconfirmedCount:N0} unconfirmed";
    public string SeeAllSavedText => $"See all {Saved.Count}";

    public bool HasUpdates => Updates.Count > 0;
    public bool HasSaved => Saved.Count > 0;
    public bool NoUpdates => Updates.Count == 0 && !IsLoading;
    public bool ShowRecommendationsMessage => Recommended.Count == 0 && !string.IsNullOrWhiteSpace(RecommendationsMessage);
    public bool ShowSavedSignedOut => IsSignedOut;
    public bool ShowSavedEmpty => IsSignedIn && FavoritesLoaded && Saved.Count == 0;
    public bool ShowSavedFailed => IsSignedIn && !FavoritesLoaded && !IsLoading && Saved.Count == 0;

    public string UpdatesEmptyText
    {
        get
        {
            if (UpdatesCheckFailed)
                return "Couldn't check Ignition for updates. Try again later, or sync the catalog.";

            if (!HasCatalog && !IsSignedIn)
                return "Nothing to compare yet. Sign in and sync the catalog to check for updates.";

            return "Everything in your library is up to date.";
        }
    }

    public string CountsLine =>
        $"{Matched.Count:N0} matched, {OnlyInLibrary.Count:N0} only in your library";

    public string SignedOutText =>
        "Saved on Ignition and Recommended come from your Ignition account, and syncing the " +
        "catalog needs a signed-in session too. Sign in to fill them in. Songs already " +
        "matched against a synced catalog still show here while you're signed out.";

    public string StatusText
    {
        get
        {
            if (!HasCatalog)
                return IsSignedIn
                    ? "Catalog not synced yet. Sync it once to check your whole library for updates."
                    : "Catalog not synced yet. Sign in to sync it.";

            if (CatalogSyncedAt is not { } syncedAt)
                return "Catalog synced. Matching runs on every scan.";

            return "Catalog synced " + IgnitionFormat.Ago(syncedAt, _now()) + ". Matching runs on every scan.";
        }
    }

    public bool StatusOk => HasCatalog;

    public string IgnoredButtonText => ShowIgnored ? "Back to Updates" : $"Ignored ({Ignored.Count})";
    public bool ShowUpdatesGrid => HasUpdates && !ShowIgnored;
    public bool ShowNoUpdates => NoUpdates && !ShowIgnored;
    public bool ShowIgnoredEmpty => ShowIgnored && Ignored.Count == 0;
    public bool ShowRetry => !string.IsNullOrEmpty(ErrorText);

    public IgnitionViewModel()
    {
        // Design-time only.
    }

    public IgnitionViewModel(
        IgnitionLibraryService library,
        SharedData sharedData,
        IMessenger messenger,
        IDialogService dialogs,
        ILoggingService logger,
        IgnitionUserService user = null,
        IgnitionAuthService auth = null,
        AppSettings settings = null)
        : this(new IgnitionPageBackend(library, sharedData, logger, user, auth),
              messenger, dialogs, logger, settings: settings)
    {
    }

    /// <summary>
    /// The test seam: the page's logic against a fake backend, a clock, and no
    /// Avalonia UI thread. Production builds one through the concrete constructor.
    /// </summary>
    internal IgnitionViewModel(
        IIgnitionPageBackend backend,
        IMessenger messenger,
        IDialogService dialogs,
        ILoggingService logger,
        Func<DateTimeOffset> now = null,
        AppSettings settings = null)
    {
        _settings = settings;
        _backend = backend;
        _messenger = messenger;
        _dialogs = dialogs;
        _logger = logger;

        if (now != null) _now = now;

        Tabs = new ObservableCollection<IgnitionTab>
        {
            new(UpdatesTab, "Updates") { IsSelected = true },
            new(SavedTab, "Saved on Ignition"),
            new(RecommendedTab, "Recommended"),
            new(OnlyInLibraryTab, "Only in your library"),
            new(MatchedTab, "Matched"),
        };

        _isSignedIn = backend.IsSignedIn;
        _hasCatalog = backend.HasCatalog;

        backend.SignedInChanged += OnSignedInChanged;

        // Restore the last-viewed tab. The guard never lets the restore look like a tab
        // the user chose, or it would write the same value straight back.
        if (_settings != null &&
            _settings.UiState.TryGetValue("Ignition.Tab", out var restored) &&
            int.TryParse(restored, out var tab) &&
            tab >= 0 && tab < Tabs.Count)
        {
            _restoring = true;
            try { SelectedTab = tab; }
            finally { _restoring = false; }
        }
    }

    /// <summary>
    /// Fired when the account signs in or out, whether through this page or the Account
    /// menu. Can arrive off the UI thread.
    /// </summary>
    private void OnSignedInChanged(object sender, EventArgs e)
    {
        // The event can fire off the UI thread; bound properties are only set on it, by posting
        // when needed.
        if (Dispatcher.UIThread.CheckAccess())
            IsSignedIn = _backend.IsSignedIn;
        else
            Dispatcher.UIThread.Post(() => IsSignedIn = _backend.IsSignedIn);
    }

    partial void OnIsSignedInChanged(bool value)
    {
        // Signing out empties the account lists at once rather than waiting for the next pass, and
        // zeroes their badges to match. Signing in leaves them for RefreshAsync to fill.
        if (!value)
        {
            Saved = new ObservableCollection<RemoteRow>();
            SavedPreview = new ObservableCollection<RemoteRow>();
            Recommended = new ObservableCollection<RemoteRow>();
            Tabs[SavedTab].Count = 0;
            Tabs[RecommendedTab].Count = 0;
        }

        OnPropertyChanged(nameof(IsSignedOut));
        OnPropertyChanged(nameof(CanSync));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ShowSavedSignedOut));
        OnPropertyChanged(nameof(ShowSavedEmpty));
        OnPropertyChanged(nameof(UpdatesEmptyText));
    }

    partial void OnHasCatalogChanged(bool value) => RaiseStatus();
    partial void OnCatalogSyncedAtChanged(DateTimeOffset? value) => RaiseStatus();

    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(NoUpdates));
        OnPropertyChanged(nameof(ShowNoUpdates));
        OnPropertyChanged(nameof(ShowSavedFailed));
    }

    partial void OnIsSyncingChanged(bool value) => OnPropertyChanged(nameof(CanSync));
    partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(ShowRetry));
    partial void OnFilterTextChanged(string value) => ApplyFilter();
    partial void OnUndoIgnoreTextChanged(string value) =>
        OnPropertyChanged(nameof(HasUndoIgnore));

    partial void OnShowIgnoredChanged(bool value) => RaiseUpdatesView();

    /// <summary>
    /// Changes which rows Updates shows.
    /// </summary>
    partial void OnShowUnconfirmedChanged(bool value) => ShowUpdateRows();

    /// <summary>
    /// Marks the chosen tab, tells the view which one it is, and remembers it for next time.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        foreach (var tab in Tabs)
            tab.IsSelected = tab.Index == value;

        OnPropertyChanged(nameof(IsUpdatesTab));
        OnPropertyChanged(nameof(IsSavedTab));
        OnPropertyChanged(nameof(IsRecommendedTab));
        OnPropertyChanged(nameof(IsOnlyInLibraryTab));
        OnPropertyChanged(nameof(IsMatchedTab));
        OnPropertyChanged(nameof(FilterCountText));
        // Undo text refers to the Updates tab; it is dropped on any tab change so it never shows
        // against another list.
        UndoIgnoreText = null;

        // Nothing is written while restoring or without settings, so opening the page never saves
        // the value it just read.
        if (_restoring || _settings == null)
            return;

        _settings.UiState["Ignition.Tab"] = value.ToString(CultureInfo.InvariantCulture);
        _settings.SaveSettingsToFile("", false);
    }

    private void ShowUpdateRows()
    {
        Updates = new ObservableCollection<UpdateRow>(
            ShowUnconfirmed ? _allUpdates : _allUpdates.Where(r => !r.Item.NeedsConfirmation));

        // The tab badge counts confirmed updates only, whatever the toggle shows, so flipping
        // ShowUnconfirmed never changes it.
        Tabs[UpdatesTab].Count = _allUpdates.Count(r => !r.Item.NeedsConfirmation);
        OnPropertyChanged(nameof(OpenAllText));
        OnPropertyChanged(nameof(IgnoreAllText));
        OnPropertyChanged(nameof(HasUpdates));
        OnPropertyChanged(nameof(NoUpdates));
        OnPropertyChanged(nameof(UnconfirmedCount));
        OnPropertyChanged(nameof(HasUnconfirmed));
        OnPropertyChanged(nameof(UnconfirmedToggleText));

        RaiseUpdatesView();
    }

    /// <summary>
    /// Rows that show or hide each read ShowIgnored, so a flip has to re-raise them.
    /// Anything else that reads it needs its own line here or the screen lies about the state.
    /// </summary>
    private void RaiseUpdatesView()
    {
        OnPropertyChanged(nameof(IgnoredButtonText));
        OnPropertyChanged(nameof(ShowUpdatesGrid));
        OnPropertyChanged(nameof(ShowNoUpdates));
        OnPropertyChanged(nameof(ShowIgnoredEmpty));
    }

    /// <summary>
    /// Rebuilds the filtered lists from the full ones. Called whenever the filter text or
    /// the data changes, so the rule lives in one place.
    ///
    /// listsChanged means OnlyInLibrary / Matched were rebuilt (the data moved, not the
    /// filter). Narrowing the previous result is only safe when the query extends the one
    /// that produced it: every match for the longer query is inside the shorter query's
    /// matches, so filtering the shown list cannot miss anything.
    /// </summary>
    private void ApplyFilter(bool listsChanged = false)
    {
        var q = FilterText?.Trim() ?? "";

        // An empty or all-blank query shows the full collections themselves, not copies, so
        // FilterCountText reads "N of N".
        if (q.Length == 0)
        {
            ShownOnlyInLibrary = OnlyInLibrary;
            ShownMatched = Matched;
        }
        else
        {
            // Narrowing reuses the shown lists only when the data is unchanged and the new query
            // extends the old one. Typing "ro" after "r" filters the "r" result; deleting back to
            // "r", or a rebuild, starts again from the full lists.
            var narrow = !listsChanged
                         && _shownQuery.Length > 0
                         && q.StartsWith(_shownQuery, StringComparison.CurrentCultureIgnoreCase);

            var lib = narrow ? ShownOnlyInLibrary : (IEnumerable<LocalRow>)OnlyInLibrary;
            var matched = narrow ? ShownMatched : (IEnumerable<MatchedRow>)Matched;

            ShownOnlyInLibrary = new ObservableCollection<LocalRow>(
                lib.Where(r => HasText(q, r.Title, r.Artist, r.Charter, r.FileName)));
            ShownMatched = new ObservableCollection<MatchedRow>(
                matched.Where(r => HasText(q, r.Title, r.Artist, r.IgnitionTitle, r.Charter)));
        }

        // Recorded even when empty, so the next non-empty query cannot narrow from a stale result.
        _shownQuery = q;
        OnPropertyChanged(nameof(FilterCountText));
    }

    private static bool HasText(string query, params string[] fields) =>
        fields.Any(f => f != null && f.Contains(query, StringComparison.CurrentCultureIgnoreCase));

    private void RaiseStatus()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusOk));
        OnPropertyChanged(nameof(UpdatesEmptyText));
    }

#region Lifecycle

    public Task ActivateAsync() => RefreshAsync();

    [RelayCommand]
    private void SelectTab(IgnitionTab tab)
    {
        if (tab != null) SelectedTab = tab.Index;
    }

    [RelayCommand]
    private void SeeAllSaved() => SelectedTab = SavedTab;

    [RelayCommand]
    private void ToggleUnconfirmed() => ShowUnconfirmed = !ShowUnconfirmed;

    [RelayCommand]
    private void ClearFilter() => FilterText = "";

    [RelayCommand]
    private void ToggleIgnored() => ShowIgnored = !ShowIgnored;

    [RelayCommand]
    private Task RetryAsync() => _retrySync && CanSync
        ? SyncNowCommand.ExecuteAsync(null)
        : RefreshAsync();

    /// <summary>
    /// Turns the exception behind a failed refresh or sync into a sentence that says what to do.
    /// 401/403 means the Ignition session expired; 5xx is Ignition having a bad moment; a
    /// timeout or a socket error is the network. Everything else keeps its own text.
    /// </summary>
    internal static string DescribeFailure(Exception ex, string generic)
    {
        // Checked before the 5xx and no-status cases, since all three test HttpRequestException.
        if (ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
            return "You're signed out of Ignition, or your sign-in expired. Sign in again.";

        if (ex is HttpRequestException { StatusCode: { } status } && (int)status >= 500)
            return $"Ignition had a problem (HTTP {(int)status}). Try again in a bit.";

        // A null status means the request never got a response; a TaskCanceledException here is
        // treated as a timeout.
        if (ex is HttpRequestException { StatusCode: null } or TaskCanceledException or TimeoutException
            or SocketException)
            return "Can't reach Ignition. Check your connection and try again.";

        return generic + ": " + ex.Message;
    }

    [RelayCommand]
    private void GoToInbox() =>
        _messenger.Send(new NavigateToPluginRequested("Download Repair"));

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Every path that starts a pass comes through here: activation, Refresh, a
        // sync finishing, signing out. Cancelling the one in flight and checking a
        // sequence number after each await stops two builds from overwriting each
        // other when one outlives the next - a sweep that started before a sign-out
        // must not take effect after it.
        var seq = ++_refreshSeq;
        // Cancelling tells the previous build to stop early; the sequence check below is what
        // actually keeps its late result off the page, since a build may finish without observing
        // the token.
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        var cts = _refreshCts = new CancellationTokenSource();

        IsLoading = true;
        ErrorText = null;
        // Read straight from the backend so the build below uses the sign-in state of this moment,
        // and clearing Saved and Recommended on sign-out happens before the build starts.
        IsSignedIn = _backend.IsSignedIn;

        try
        {
            var library = await _backend.BuildAsync(_backend.SnapshotSongs(), IsSignedIn, cts.Token);
            // A newer pass started while this one awaited. Returning here leaves IsLoading and the
            // token source to that newer pass, which owns them now.
            if (seq != _refreshSeq) return;

            Apply(library);

            // Best-effort and separate: a failed ignore-list fetch must not take down
            // the update lists the user came here for.
            await LoadIgnoredAsync(seq);
        }
        catch (Exception ex)
        {
            // A superseded pass stays silent on failure, so an error from a stale build never
            // overwrites the state of the current one.
            if (seq != _refreshSeq) return;
            // A failed read-back is retried as a read-back, not a sync, even if a sync started the
            // chain.
            _retrySync = false;

            ErrorText = DescribeFailure(ex, "Couldn't build the Ignition lists");
            _logger?.Log(LogLevel.Warning, "Couldn't build the Ignition lists: " + ex.Message);
        }
        finally
        {
            // Only the latest pass clears IsLoading and drops the token source; an older pass
            // finishing late must not switch off the spinner of the one still running or null out
            // its source.
            if (seq == _refreshSeq)
            {
                IsLoading = false;
                _refreshCts = null;
                cts.Dispose();
            }
        }
    }

    private async Task LoadIgnoredAsync(int seq)
    {
        try
        {
            var fresh = await _backend.ListIgnoredAsync();
            // A newer pass started during the fetch; its own load will set Ignored.
            if (seq != _refreshSeq) return;
            Ignored = new ObservableCollection<IgnoredRow>(fresh);
        }
        catch (Exception ex)
        {
            _logger?.Log(LogLevel.Warning, "Couldn't list ignored versions: " + ex.Message);
        }

        // With nothing ignored, staying in the ignored view would show an empty panel with no way
        // back to the updates, so it falls back. This also runs when the fetch failed and the
        // previous list is still empty.
        if (Ignored.Count == 0) ShowIgnored = false;
        OnPropertyChanged(nameof(IgnoredButtonText));
        OnPropertyChanged(nameof(ShowUpdatesGrid));
        OnPropertyChanged(nameof(ShowNoUpdates));
        OnPropertyChanged(nameof(ShowIgnoredEmpty));
    }

    /// <summary>
    /// Applies a finished pass to the page and the rail. Every observable collection is
    /// replaced rather than cleared in place, and the filter - which searches them - is
    /// reapplied once after they are all rebuilt.
    /// </summary>
    internal void Apply(IgnitionLibrarySnapshot snapshot)
    {
        var now = _now();
        HasCatalog = snapshot.HasCatalog;
        CatalogSyncedAt = snapshot.CatalogSyncedAt;
        FavoritesLoaded = snapshot.FavoritesLoaded;
        RecommendationsEmpty = snapshot.RecommendationsEmpty;
        RecommendationsMessage = snapshot.RecommendationsMessage;
        UpdatesCheckFailed = snapshot.UpdatesIncomplete;
        // 0 hides the line (HasNotInLibraryText goes false); 1 gets the singular sentence; any
        // other count, e.g. 1234, reads "1,234 updates".
        NotInLibraryText = snapshot.UpdatesNotInLibrary switch
        {
            0 => null,
            1 => "Ignition also has 1 update for a chart in your Ignition collection that isn't in " +
                 "your library. It isn't listed.",
            var n => $"Ignition also has {n:N0} updates for charts in your Ignition collection that " +
                 "aren't in your library. They aren't listed.",
        };

        // The full list, before the confirmation filter. ShowUpdateRows at the end derives Updates
        // and the tab count from it, so it has to be set before that call.
        _allUpdates = snapshot.Updates.Select(u => new UpdateRow(u, now)).ToList();

        Saved = new ObservableCollection<RemoteRow>(
            snapshot.SavedNotDownloaded.Select(r => new RemoteRow(r)));
        // The rail holds at most RailSize rows; with fewer saved charts it holds them all.
        SavedPreview = new ObservableCollection<RemoteRow>(Saved.Take(RailSize));

        Recommended = new ObservableCollection<RemoteRow>(
            snapshot.Recommended.Select(r => new RemoteRow(r)));

        OnlyInLibrary = new ObservableCollection<LocalRow>(snapshot.OnlyInLibrary.Select(s => new LocalRow(s)));
        Matched = new ObservableCollection<MatchedRow>(snapshot.Matched.Select(m => new MatchedRow(m)));

        // Must come after OnlyInLibrary and Matched are replaced, and with listsChanged set, or
        // the filter would narrow the previous pass's rows and miss new ones.
        ApplyFilter(listsChanged: true);

        Tabs[SavedTab].Count = Saved.Count;
        Tabs[RecommendedTab].Count = Recommended.Count;
        Tabs[OnlyInLibraryTab].Count = OnlyInLibrary.Count;
        Tabs[MatchedTab].Count = Matched.Count;

        OnPropertyChanged(nameof(SavedCount));
        OnPropertyChanged(nameof(SeeAllSavedText));
        OnPropertyChanged(nameof(HasSaved));
        OnPropertyChanged(nameof(ShowRecommendationsMessage));
        OnPropertyChanged(nameof(ShowSavedEmpty));
        OnPropertyChanged(nameof(ShowSavedFailed));
        OnPropertyChanged(nameof(CountsLine));

        // Last, so Updates is built from the _allUpdates set above and the view flags it raises
        // see every other list already replaced.
        ShowUpdateRows();
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task SyncNowAsync(CancellationToken ct)
    {
        // Guards a second start while one runs or while signed out, which the command alone does
        // not prevent.
        if (!IsSignedIn || IsSyncing) return;

        IsSyncing = true;
        ErrorText = null;
        _retrySync = true;
        SyncProgressText = HasCatalog ? "Checking for catalog changes..." : "Downloading the catalog. The first sync is the big one...";

        // Marshals to the UI thread on Avalonia, so page calls are safe from here.
        var progress = new Progress<CatalogSyncProgress>(p => SyncProgressText = DescribeProgress(p));

        // Set the instant the catalog is saved, so a cancel after that point does not
        // claim the previous catalog is still in place.
        var catalogSaved = false;

        try
        {
            var result = await _backend.SyncAsync(progress, ct);
            // Reached only once SyncAsync returns, so a cancel during the matching or refresh
            // steps reports that the catalog was already saved.
            catalogSaved = true;

            SyncProgressText = "";

            _logger?.Log(LogLevel.Information,
                $"Ignition catalog: {result.Added} new, {result.Updated} changed, {result.Removed} removed.");

            var songs = _backend.SnapshotSongs();
            await _backend.ApplyMatchesAsync(songs, ct);

            // Read the lists back after the catalog and song flags change; a failure there shows
            // the refresh's own message.
            await RefreshAsync();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            SyncProgressText = "";

            // The save already happened; only what came after moved. Saying "the previous
            // catalog is still in place" here would contradict the catalog the rest of this
            // page draws from.
            ErrorText = catalogSaved
                ? "Sync stopped after the catalog was saved. Song flags finish on the next scan."
                : "Sync cancelled. The previous catalog is still in place.";
        }
        catch (Exception ex)
        {
            SyncProgressText = "";
            ErrorText = DescribeFailure(ex, "Catalog sync failed");
            _logger?.Log(LogLevel.Warning, "Catalog sync failed: " + ex.Message);
        }
        finally
        {
            IsSyncing = false;
        }
    }

    /// <summary>
    /// Says what the sync is doing, with a page count rather than a percentage.
    /// </summary>
    internal static string DescribeProgress(CatalogSyncProgress p)
    {
        var rows = p.RowsReceived.ToString("N0", CultureInfo.CurrentCulture);
        return p.Stage == "Deletions"
            ? $"Checking removals: page {p.Pages}, {rows} ids"
            : $"Syncing catalog: page {p.Pages}, {rows} rows";
    }

    /// <summary>
    /// Runs concurrently, so a second tap while a sign-in is still open supersedes the
    /// first instead of waiting on it.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task SignInAsync()
    {
        var superseded = false;
        string failure = null;

        try
        {
            await _backend.SignInAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // A later sign-in took over from this one.
            superseded = true;
        }
        catch (Exception ex)
        {
            _logger?.Log(LogLevel.Error, "Ignition login error: " + ex.Message);
            failure = "Sign-in failed. " + DescribeFailure(ex, "Something went wrong");
        }

        // Read back whatever happened, so a cancelled or failed sign-in still reflects a session
        // the backend may hold.
        IsSignedIn = _backend.IsSignedIn;

        if (IsSignedIn)
        {
            ErrorText = null;
            await RefreshAsync();
        }
        else if (!superseded)
        {
            _retrySync = false;
            ErrorText = failure
                        ?? "You're still signed out. Sign-in was cancelled or didn't finish. Try again.";
        }
    }
#endregion

#region ActionsInBulk

    [RelayCommand]
    private void SelectInSongManager()
    {
        var paths = Updates
            .Select(u => u.FilePath)
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (paths.Count == 0)
            return;

        _messenger.Send(new SelectSongsRequested(paths));
        _messenger.Send(new NavigateToPluginRequested("Song Manager"));
    }

    [RelayCommand]
    private Task OpenAllUpdatesAsync() => OpenAllUpdatesCoreAsync();

    /// <summary>
    /// The Open all work and its size gate, returning how many pages were opened. 0 means
    /// Ignition was never asked - nothing to open, or the person backed out of the prompt.
    /// The command discards the count, so this is where the gate is tested.
    /// </summary>
    internal async Task<int> OpenAllUpdatesCoreAsync()
    {
        // Duplicate URLs open once; the count shown in the prompt is after that, so it can be
        // lower than Updates.Count.
        var urls = Updates.Select(u => u.Item.Url).Distinct().ToList();

        if (urls.Count == 0)
            return 0;

        // With no dialog service a large batch is refused rather than opened unasked.
        if (urls.Count > OpenAllConfirmThreshold
            && (_dialogs == null
                || !await _dialogs.ShowYesNoDialogAsync(
                    $"This opens {urls.Count} browser tabs, one per song. Go ahead?",
                    null,
                    "Open all on Ignition")))
            return 0;

        // One browser tab per update.
        foreach (var url in urls)
            _backend.OpenUrl(url);

        return urls.Count;
    }

    /// <summary>
    /// Opens that version's page on Ignition.
    /// </summary>
    [RelayCommand]
    private void OpenUpdate(UpdateRow row)
    {
        if (row != null)
            _backend.OpenUrl(row.Item.Url);
    }

    [RelayCommand]
    private void OpenRemote(RemoteRow row)
    {
        if (row != null)
            _backend.OpenUrl(row.Item.Url);
    }

    [RelayCommand]
    private void OpenMatched(MatchedRow row)
    {
        // An empty URL means the match has no Ignition page to open.
        if (row != null && row.Url.Length > 0)
            _backend.OpenUrl(row.Url);
    }

    [RelayCommand]
    private async Task IgnoreVersionAsync(UpdateRow row)
    {
        // Without a latest version there is nothing to record the ignore under.
        if (row == null || string.IsNullOrWhiteSpace(row.Item.LatestVersion))
            return;

        // The ignore is saved under the version that is latest right now.
        var added = await IgnoreRowsAsync(new[] { row });

        // A save that fails has already said so; saying "Ignored" here too would be wrong.
        if (added == 1)
            UndoIgnoreText = $"Ignored {row.Item.Artist} - {row.Item.Title} {row.OnIgnition}.";
    }

    [RelayCommand]
    private async Task IgnoreAllUpdatesAsync()
    {
        // Only rows with a version to record can be ignored.
        var rows = Updates.Where(r => !string.IsNullOrWhiteSpace(r.Item.LatestVersion)).ToList();
        if (rows.Count == 0)
            return;

        // More than one row asks first, since the rows leave the Updates list.
        if (rows.Count > 1
            && (_dialogs == null
                || !await _dialogs.ShowYesNoDialogAsync(
                    $"Hide these {rows.Count:N0} versions? They move to Ignored, where you can " +
                    "stop ignoring any of them. A newer version shows up again.",
                    null,
                    "Ignore all")))
            return;

        var added = await IgnoreRowsAsync(rows);
        if (added > 0)
            UndoIgnoreText = added == 1
                ? $"Ignored {rows[0].Item.Artist} - {rows[0].Item.Title} {rows[0].OnIgnition}."
                : $"Ignored {added:N0} versions.";
    }

    /// <summary>
    /// Records the rows' versions as ignored, removes them from the Updates list here
    /// and now, and refreshes the ignored pile, rather than waiting for the catalog reload.
    ///
    /// Also clears the matched songs' flags at once rather than on the next scan. Returns
    /// how many rows were recorded, so the caller can phrase its feedback honestly - it
    /// must not claim an ignore that the save threw away.
    /// </summary>
    internal async Task<int> IgnoreRowsAsync(IReadOnlyList<UpdateRow> rows)
    {
        try
        {
            await _backend.IgnoreVersionsAsync(
                rows.Select(r => new IgnoredVersion(r.Item.IgnitionId, r.Item.LatestVersion))
                    .ToList());
        }
        catch (Exception ex)
        {
            ErrorText = "Couldn't save the ignored versions: " + ex.Message;
            _logger?.Log(LogLevel.Warning, "Couldn't save ignored versions: " + ex.Message);
            return 0;
        }

        // Removal goes by Ignition id, so every update row for the same chart leaves Updates, not
        // just the rows passed in.
        var ids = rows.Select(r => r.Item.IgnitionId).ToHashSet();

        foreach (var row in rows)
            if (row.Item.Song != null) row.Item.Song.UpdateAvailable = false;

        _allUpdates = _allUpdates.Where(r => !ids.Contains(r.Item.IgnitionId)).ToList();
        ShowUpdateRows();

        // Only the latest batch can be undone; a new ignore replaces the previous set.
        _lastIgnoredIds = ids.ToList();
        // Uses the current sequence number so this load is discarded if a refresh starts
        // meanwhile.
        await LoadIgnoredAsync(_refreshSeq);

        // Counts the rows passed in, not distinct ids, so two rows sharing an id count twice.
        return rows.Count;
    }

    [RelayCommand]
    private Task UndoIgnoreAsync() => _lastIgnoredIds.Count > 0
        ? StopIgnoringCoreAsync(_lastIgnoredIds)
        : Task.CompletedTask;

    [RelayCommand]
    private Task StopIgnoringAsync(IgnoredRow row) => row != null
        ? StopIgnoringCoreAsync(new[] { row.IgnitionId })
        : Task.CompletedTask;

    /// <summary>
    /// Removes the ignore and lets the version show up as an update again - the next
    /// refresh recomputes which downloads are newer, so nothing else has to move.
    /// </summary>
    private async Task StopIgnoringCoreAsync(IReadOnlyList<int> ignitionIds)
    {
        try
        {
            await _backend.UnignoreVersionsAsync(ignitionIds);
        }
        catch (Exception ex)
        {
            ErrorText = "Couldn't save the ignored versions: " + ex.Message;
            _logger?.Log(LogLevel.Warning, "Couldn't un-ignore versions: " + ex.Message);
            return;
        }

        // Cleared only after the un-ignore is saved, so a failed save still lets Undo retry.
        _lastIgnoredIds = new List<int>();
        UndoIgnoreText = null;

        // Over a snapshot of the library, not the live collection.
        try { await _backend.ApplyMatchesAsync(_backend.SnapshotSongs(), CancellationToken.None); }
        catch (Exception ex)
        {
            _logger?.Log(LogLevel.Warning, "Couldn't re-flag songs after un-ignoring: " + ex.Message);
        }

        await RefreshAsync();
    }

    /// <summary>
    /// Promotes an unconfirmed update to confirmed by the person rather than the matcher,
    /// and refreshes. Refused when there is nothing to confirm.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmUpdateMatchAsync(UpdateRow row)
    {
        if (row?.Item.Song == null || !row.CanConfirm)
            return;

        await ConfirmAsync(row.Item.Song, row.Item.IgnitionId);
    }

    /// <summary>
    /// The fuzzy companion to <see cref="ConfirmUpdateMatchAsync"/>: the same link,
    /// written for a fuzzy match that has a catalog id.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmMatchedAsync(MatchedRow row)
    {
        // Only fuzzy matches that carry a catalog id can be confirmed; exact matches need no link.
        if (row is not { IsFuzzy: true, Match.CatalogId: { } id })
            return;

        await ConfirmAsync(row.Match.Song, id);
    }

    private async Task ConfirmAsync(Song song, int ignitionId)
    {
        bool recorded;

        try
        {
            recorded = await _backend.ConfirmMatchAsync(song, ignitionId);
        }
        catch (Exception ex)
        {
            ErrorText = "Couldn't confirm the match: " + ex.Message;
            _logger?.Log(LogLevel.Warning, "Couldn't confirm Ignition match: " + ex.Message);
            return;
        }

        // False means the link stands but the song list wasn't written; the refresh still runs so
        // the page shows the confirmed state.
        if (!recorded)
            ErrorText = "The match was recorded, but saving the song list failed. It'll be saved on the next scan.";

        await RefreshAsync();
    }
#endregion
}
