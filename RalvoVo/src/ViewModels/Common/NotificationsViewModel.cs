/*
 * Collects everything the bell flyout shows: app status (update, game folder problem, plugin
 * updates), announcements, recent app toasts, and the signed-in user's Ignition reports,
 * achievements and activity. Host calls, recorded toasts, announcement changes and Ignition
 * fetches each update a piece of private state and then call Rebuild. Rebuild turns all of that
 * state into rows, refills the bound collections and recomputes the badge count. Ignition is
 * polled by a timer once Start runs, again when the flyout opens, and on sign-in, and each fetch
 * result decides what gets toasted. UiState entries in the settings remember what was already
 * toasted across launches, while the seen markers for the app's own rows live only in memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Controls.Notifications;
using Avalonia.Threading;
using OBVERA.Core;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Ignition;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

using RalvoVo.Services;

namespace RalvoVo.ViewModels.Common
{
    /// <summary>
    /// Everything that happens, in one bell. What the app did for you, what
    /// Ignition had to say about your uploads, and anything left unread.
    ///
    /// App activity comes from the toast service; the last 50 rows are kept
    /// here. Announcements stay unread until the user dismisses them.
    /// Reports and achievements are marked seen when their page opens.
    /// </summary>
    internal sealed partial class NotificationsViewModel : ObservableObject    {
        /// <summary>
        /// OnToastRecorded keeps at most 50 app-activity toasts, newest first, and drops the oldest
        /// when the 51st arrives. FromApp and FromIgnition are each cut to 5 rows on the Everything
        /// pane; the full lists stay on their own panes, and NeedsYou is not capped.
        /// </summary>
        internal const int RecentLimit = 50;
        internal const int EverythingSectionLimit = 5;

        // UiState keys remembering what has already been toasted. Without
        // them, restarting OBVERA would re-toast every unread report,
        // achievement and announcement it had ever seen.
        internal const string ReportsToastedKey = "Notifications.Seen.Reports";
        /// <summary>
        /// Unlike the reports and announcements keys, which hold a single highest id, this key
        /// holds a comma-separated, sorted list of achievement ids.
        /// </summary>
        internal const string AchievementsToastedKey = "Notifications.Seen.Achievements";
        internal const string AnnouncementsToastedKey = "Notifications.Seen.Announcements";

        /// <summary>
        /// Source of UiState, which WriteState saves to file on every change.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Decides, per notification kind, whether that kind adds to the badge count (see
        /// CountBadge).
        /// </summary>
        private readonly NotificationPreferences _prefs;
        private readonly ToastService _toasts;
        private readonly AnnouncementsViewModel _announcements;
        /// <summary>
        /// May be null; every Ignition path checks for that, and then the Ignition panes stay empty
        /// and no sign-in prompt shows.
        /// </summary>
        private readonly IIgnitionNotificationSource _ignition;
        private readonly ILoggingService? _logger;
        /// <summary>
        /// The clock behind every timestamp and relative time in this class; it defaults to
        /// DateTimeOffset.Now when none is passed in.
        /// </summary>
        private readonly Func<DateTimeOffset> _now;
        /// <summary>
        /// Created once by Start; while it is non-null, further Start calls do nothing.
        /// </summary>
        private DispatcherTimer? _timer;
        /// <summary>
        /// Guards against overlapping fetches from the timer, opening the flyout and sign-in. A
        /// call made while one is running returns at once and is not queued.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Set at the start of each signed-in refresh. OnIsOpenChanged skips a refresh within 30
        /// seconds of it, and MinValue makes the first open always refresh.
        /// </summary>
        private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;

        // What the host reported, and what you've seen this session, so an
        // update's red dot doesn't come back when you reopen the flyout.
        private UpdateState _updateState;
        /// <summary>
        /// Empty means no version is known, so UpdateRow leaves the "v…" prefix out.
        /// </summary>
        private string _updateVersion = "";
        private double _updateProgress;
        /// <summary>
        /// Moves only when the state or version changes, so progress reports alone don't make the
        /// row look newer.
        /// </summary>
        private DateTimeOffset _updateAt;
        /// <summary>
        /// Snapshot of UpdateSeenKey taken when the app rows were last marked seen. For example, if
        /// it was seen as "Downloading:1.2" and the state becomes Ready, the key "Ready:1.2"
        /// differs and the row is unread again; progress changes alone keep it read.
        /// </summary>
        private string? _updateSeen;
        /// <summary>
        /// Null means there is no problem and no folder row.
        /// </summary>
        private string? _rsFolderProblem;
        private DateTimeOffset _rsFolderAt;
        private int _pluginsAvailable, _pluginsStaged;
        private DateTimeOffset _pluginsAt;
        /// <summary>
        /// Same idea as _updateSeen, using the "available:staged" key, e.g. "2:0".
        /// </summary>
        private string? _pluginsSeen;
        /// <summary>
        /// Newest first; filled only with AppActivity records.
        /// </summary>
        private readonly List<ToastRecord> _recent = [];
        /// <summary>
        /// Recent toasts stamped after this instant are unread. MinValue leaves them all unread
        /// until the flyout first closes or Mark all read runs.
        /// </summary>
        private DateTimeOffset _appSeenAt = DateTimeOffset.MinValue;
        /// <summary>
        /// The reports' badge contribution: the larger of Ignition's open count and the number of
        /// reports returned.
        /// </summary>
        private int _reportsOpen;
        /// <summary>
        /// Highest report id seen on the Reports page this session; only reports above it are
        /// unread. It starts at 0, so every report is new after launch until the page opens.
        /// </summary>
        private int _reportsSeenId;
        private List<IgnitionReport> _reports = [];
        private List<IgnitionAchievement> _achievements = [];
        /// <summary>
        /// The achievements' badge contribution, cleared locally as soon as the user looks at them.
        /// </summary>
        private int _achievementsUnseen;

        // Ignition ids we've already considered for toasting. Seeded from
        // the first load so existing activity doesn't toast at startup.
        private HashSet<string>? _ignitionIdsSeen;

        /// <summary>
        /// Everything-pane sections. These collection instances are never replaced, only refilled
        /// by Replace, so view bindings keep working.
        /// </summary>
        public ObservableCollection<NotificationRow> NeedsYou { get; } = [];
        public ObservableCollection<NotificationRow> FromApp { get; } = [];
        public ObservableCollection<NotificationRow> FromIgnition { get; } = [];
        public ObservableCollection<NotificationRow> AppStatus { get; } = [];

        /// <summary>Your announcements, as rows. Open until you dismiss one;
        /// dismissed ones stay, dimmed.</summary>
        public ObservableCollection<NotificationRow> AnnouncementRows { get; } = [];
        /// <summary>
        /// The full per-pane lists behind the App, Reports and Achievements panes.
        /// </summary>
        public ObservableCollection<NotificationRow> RecentRows { get; } = [];
        public ObservableCollection<NotificationRow> ReportRows { get; } = [];
        public ObservableCollection<NotificationRow> AchievementRows { get; } = [];

        /// <summary>
        /// Set by the host after construction. Rows copy whichever command is set at the time
        /// Rebuild runs, so a command assigned later only reaches the rows after the next rebuild.
        /// </summary>
        public ICommand? RestartUpdateCommand { get; set; }
        public ICommand? RetryUpdateCommand { get; set; }
        public ICommand? ChooseRsFolderCommand { get; set; }
        public ICommand? LogInCommand { get; set; }
        public ICommand? OpenPluginsCommand { get; set; }
        public ICommand? OpenSettingsCommand { get; set; }

        /// <summary>
        /// Replaceable; OpenRow calls it only with an absolute https URL.
        /// </summary>
        internal Action<string> OpenUrl { get; set; } = ProcessHelper.OpenUrl;

        /// <summary>
        /// Wraps the user service and API client in an IgnitionNotificationSource and hands off to
        /// the main constructor.
        /// </summary>
        public NotificationsViewModel(
            AppSettings settings, ToastService toasts, AnnouncementsViewModel announcements,
            IgnitionUserService user, IgnitionApiClient api, ILoggingService? logger)
            : this(settings, toasts, announcements, new IgnitionNotificationSource(user, api), logger) { }

        /// <summary>
        /// The ignition source, logger and clock may all be left out. A null source means no
        /// Ignition rows and no sign-in prompt.
        /// </summary>
        internal NotificationsViewModel(
            AppSettings settings, ToastService toasts, AnnouncementsViewModel announcements,
            IIgnitionNotificationSource? ignition, ILoggingService? logger = null,
            Func<DateTimeOffset>? now = null)
        {
            _settings = settings;
            // Built from the same settings, so badge preferences are read live on each rebuild.
            _prefs = new NotificationPreferences(settings);
            _toasts = toasts;
            _announcements = announcements;
            _ignition = ignition;
            _logger = logger;
            _now = now ?? (() => DateTimeOffset.Now);

            if (_toasts != null)
                _toasts.Recorded += OnToastRecorded;
            if (_announcements != null)
                _announcements.Changed += (_, _) => OnAnnouncementsChanged();
            if (_ignition != null)
                _ignition.Changed += (_, _) => Dispatcher.UIThread.Post(OnIgnitionChanged);

            // The first build reflects any announcements already loaded before events start
            // arriving.
            Rebuild();
        }

        /// <summary>Rebuilds the rows.</summary>
        internal void Refresh() => Rebuild();

        /// <summary>
        /// Changing the pane also notifies the four Is…Pane flags and the title, which are computed
        /// from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsEverythingPane), nameof(IsAppPane),
            nameof(IsReportsPane), nameof(IsAchievementsPane), nameof(PaneTitle))]
        private NotificationPane _pane = NotificationPane.Everything;

        [RelayCommand]
        private void SelectPane(NotificationPane pane)
        {
            // Opening Achievements clears them locally and tells Ignition. Opening Reports only
            // moves the local seen mark; nothing is sent to Ignition.
            Pane = pane;
            if (pane == NotificationPane.Achievements)
                MarkAchievementsSeenAsync();
            if (pane == NotificationPane.Reports)
                MarkReportsSeen();
        }

        // Opening Reports counts everything on the page as seen, which is
        // what clears the bell's red dot for them.
        private void MarkReportsSeen()
        {
            // Example: report ids 4, 7 and 9 with a seen mark of 7 give a highest of 9, so the
            // mark becomes 9, the rows rebuild and all three read as seen. A second call, or an
            // empty list (which gives 0), returns without rebuilding.
            var highest = _reports.Count == 0 ? 0 : _reports.Max(r => r.Id);
            if (highest <= _reportsSeenId) return;
            _reportsSeenId = highest;
            Rebuild();
        }

        public bool IsEverythingPane => Pane == NotificationPane.Everything;
        public bool IsAppPane => Pane == NotificationPane.App;
        public bool IsReportsPane => Pane == NotificationPane.Reports;
        public bool IsAchievementsPane => Pane == NotificationPane.Achievements;

        /// <summary>
        /// Everything, and any unlisted pane value, fall back to "Notifications".
        /// </summary>
        public string PaneTitle => Pane switch
        {
            NotificationPane.App => "App",
            NotificationPane.Reports => "Reports",
            NotificationPane.Achievements => "Achievements",
            _ => "Notifications"
        };

        /// <summary>
        /// Open and close are handled in OnIsOpenChanged.
        /// </summary>
        [ObservableProperty]
        private bool _isOpen;

        /// <summary>
        /// These flags are computed from the collections and are not observable on their own, so
        /// Rebuild raises PropertyChanged for each one by name.
        /// </summary>
        public bool HasNeedsYou => NeedsYou.Count > 0;
        public bool HasFromApp => FromApp.Count > 0;
        public bool HasFromIgnition => FromIgnition.Count > 0;
        public bool HasAppStatus => AppStatus.Count > 0;
        public bool HasAnnouncementRows => AnnouncementRows.Count > 0;
        public bool HasRecentRows => RecentRows.Count > 0;
        public bool HasReportRows => ReportRows.Count > 0;
        public bool HasAchievementRows => AchievementRows.Count > 0;
        /// <summary>
        /// The sign-in prompt counts as content, so the "nothing here" message never shows next to
        /// it.
        /// </summary>
        public bool IsEverythingEmpty => !HasNeedsYou && !HasFromApp && !HasFromIgnition && !ShowIgnitionSignIn;
        public bool IsAppEmpty => !HasAppStatus && !HasAnnouncementRows && !HasRecentRows;

        /// <summary>Where the Ignition fetch stands. Saying "you haven't
        /// received any" when we never managed to ask is worse than saying
        /// nothing, so each page tells you which state it is in.</summary>
        [ObservableProperty] private IgnitionPaneState _reportsState;
        /// <summary>
        /// StateFor maps fetch results onto these states; SignedOut is set only by ClearIgnition,
        /// and Loading only on a fresh sign-in.
        /// </summary>
        [ObservableProperty] private IgnitionPaneState _achievementsState;

        /// <summary>
        /// Read live from the source and not observable itself; RaiseIgnitionFlags announces
        /// changes to it.
        /// </summary>
        public bool IsLoggedIn => _ignition?.IsLoggedIn ?? false;
        public bool ShowIgnitionSignIn => _ignition != null && !IsLoggedIn;
        /// <summary>
        /// A rail is hidden only when its feed is Unavailable, and RaiseIgnitionFlags then moves
        /// the user off that pane.
        /// </summary>
        public bool ShowReportsRail => ReportsState != IgnitionPaneState.Unavailable;
        public bool ShowAchievementsRail => AchievementsState != IgnitionPaneState.Unavailable;
        /// <summary>
        /// The user is signed in here, but the fetch came back SignedOut or NeedsSignIn.
        /// </summary>
        public bool ShowReportsSignInAgain => IsLoggedIn && ReportsState == IgnitionPaneState.NeedsSignIn;
        public bool ShowAchievementsSignInAgain => IsLoggedIn && AchievementsState == IgnitionPaneState.NeedsSignIn;
        public bool ShowReportsEmpty => IsLoggedIn && ReportsState == IgnitionPaneState.Ready && !HasReportRows;
        public bool ShowAchievementsEmpty => IsLoggedIn && AchievementsState == IgnitionPaneState.Ready && !HasAchievementRows;
        /// <summary>
        /// A failed fetch keeps the old rows, so this message shows only when there were none to
        /// keep.
        /// </summary>
        public bool ShowReportsFailed => IsLoggedIn && ReportsState == IgnitionPaneState.Failed && !HasReportRows;
        public bool ShowAchievementsFailed => IsLoggedIn && AchievementsState == IgnitionPaneState.Failed && !HasAchievementRows;

        // ── Bell badge ────────────────────────────────────────────────────────
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasBadge), nameof(BadgeText), nameof(BellTip))]
        private int _badgeCount;

        /// <summary>
        /// BadgeCount is set only at the end of Rebuild; these three follow it through
        /// NotifyPropertyChangedFor.
        /// </summary>
        public bool HasBadge => BadgeCount > 0;
        /// <summary>
        /// 0 to 9 show as the number, and 10 or more show as "9+".
        /// </summary>
        public string BadgeText => BadgeCount <= 9 ? BadgeCount.ToString() : "9+";

        /// <summary>
        /// Singular wording for exactly one unread item, the count for more.
        /// </summary>
        public string BellTip => BadgeCount switch
        {
            0 => "Notifications",
            1 => "Notifications: 1 unread",
            _ => $"Notifications: {BadgeCount} unread"
        };

        /// <summary>How often Ignition is polled while OBVERA is open.</summary>
        internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Exposes the announcements view model to the view; it is null when none was given.
        /// </summary>
        public AnnouncementsViewModel? Announcements => _announcements;

        /// <summary>Keeps fresh while OBVERA is open but its flyout isn't, so a
        /// new report still reaches the bell's red dot.</summary>
        public void Start()
        {
            // Calling Start a second time does nothing.
            if (_timer != null) return;
            _timer = new DispatcherTimer { Interval = RefreshInterval };
            // Each tick awaits a refresh; the _refreshing guard drops a tick that lands while an
            // earlier fetch is still running.
            _timer.Tick += async (_, _) => await RefreshIgnitionAsync();
            _timer.Start();
            // The first fetch comes 8 seconds after Start rather than after a full five-minute
            // interval.
            DispatcherTimer.RunOnce(() => RefreshIgnitionAsync(), TimeSpan.FromSeconds(8));
        }

        /// <summary>Fetches both Ignition feeds, rebuilds the rows, and toasts
        /// whatever is newer than the last look. When nobody is signed in the
        /// Ignition rows are cleared instead.</summary>
        public async Task RefreshIgnitionAsync(CancellationToken ct = default)
        {
            // Returns with nothing done when there is no source or a fetch is already running.
            if (_ignition == null || _refreshing) return;
            // A signed-out user gets the cached Ignition data cleared, and _lastRefresh is not
            // touched on this path.
            if (!_ignition.IsLoggedIn)
            {
                ClearIgnition(); return;
            }

            _refreshing = true;
            // Stamped before fetching, so a slow or failing fetch still counts toward the
            // 30-second skip when the flyout opens.
            _lastRefresh = _now();
            try
            {
                // Reports and achievements are the fetches that can fail in
                // store-specific ways, so each one reports what it found.
                var notifications = _ignition.RefreshNotificationsAsync();
                var reports = _ignition.GetReportsAsync(ct);
                var achievements = _ignition.GetAchievementsAsync(ct);
                await Task.WhenAll(notifications, reports, achievements);

                // Safe to read .Result here because WhenAll has finished. Reports are applied, and
                // toasted, before general activity, which skips report notifications so a report
                // is not toasted twice.
                ApplyReports(reports.Result);
                ApplyAchievements(achievements.Result);
                ToastNewIgnitionActivity();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is let through to the caller; the finally block still runs.
                _logger?.Log(LogLevel.Information, $"Notifications: Ignition refresh failed: {ex.Message}");
            }
            finally
            {
                // Always clears the guard so a failure can't block later refreshes, then rebuilds
                // with whatever was applied.
                _refreshing = false;
                Rebuild();
            }
        }

        // A failed fetch keeps what was shown before; any other outcome
        // without data empties the page.
        private void ApplyReports(PaneResult<IgnitionReportsResponse> result)
        {
            // The state is set whatever the outcome; only Ready with a non-null value goes on to
            // replace the data.
            ReportsState = StateFor(result.Status);
            if (result is { Status: PaneStatus.Ready, Value: { } value })
            {
                _reports = value.Data;
                // Example: OpenCount 2 with 5 reports returned gives 5.
                _reportsOpen = Math.Max(value.OpenCount, value.Data.Count);

                var highest = value.Data.Count == 0 ? 0 : value.Data.Max(r => r.Id);
                var last = ReadInt(ReportsToastedKey);
                // Null means the key is missing or not a number, which is treated as a first run.
                // That run stores the highest id, or "0" when there are no reports, so any later
                // report with a positive id toasts.
                if (last is null)
                {
                    // First run: what's already there gets no toast.
                    WriteState(ReportsToastedKey, highest.ToString());
                }
                else
                {
                    // Example: a stored mark of 7 and ids 5, 8 and 9 give fresh reports 8 and 9.
                    // The mark moves to 9 and one toast reads "2 reports came in on your CDLC."
                    var fresh = value.Data.Where(r => r.Id > last).ToList();
                    if (fresh.Count > 0)
                    {
                        // Any fresh id is above the old mark, so the highest id overall is itself
                        // fresh, and the mark only ever moves up.
                        WriteState(ReportsToastedKey, highest.ToString());
                        // A single report is named by its artist and title, with the report's
                        // reason as the message.
                        if (fresh.Count == 1)
                            Toast(NotificationKind.Reports, $"{TitleOf(fresh[0])} was reported.",
                                fresh[0].Reason, NotificationType.Warning);
                        else
                            Toast(NotificationKind.Reports, $"{fresh.Count} reports came in on your CDLC.",
                                type: NotificationType.Warning);
                    }
                }
            }
            else if (result.Status != PaneStatus.Failed)
            {
                // NeedsSignIn, SignedOut, Unavailable and a Ready result with no value all clear
                // the page; only Failed keeps the old rows.
                _reports = [];
                _reportsOpen = 0;
            }
        }

        /// <summary>
        /// Same shape as ApplyReports, but it remembers the set of toasted ids instead of a single
        /// highest mark.
        /// </summary>
        private void ApplyAchievements(PaneResult<IgnitionAchievementsResponse> result)
        {
            AchievementsState = StateFor(result.Status);
            if (result is { Status: PaneStatus.Ready, Value: { } value })
            {
                _achievements = value.Data;
                // Example: UnseenCount 1 with 3 rows flagged unseen gives 3.
                _achievementsUnseen = Math.Max(value.UnseenCount, value.Data.Count(a => a.Unseen));

                // Achievements are granted, not received: many already existed
                // before this app saw them, and all stay unseen until
                // Ignition is told otherwise. So we toast only ids we have
                // not seen, and each id at most once.
                var unseen = value.Data.Where(a => a.Unseen).Select(a => a.Id).ToHashSet();
                // Kept raw so that a null value, meaning never saved, can mark the first run
                // below.
                var raw = _settings.UiState.TryGetValue(AchievementsToastedKey, out var got) ? got : null;
                // Entries that are not numbers, or are 0 or below, are dropped.
                var toasted = ParseIds(raw);

                // Example: stored "3,5" with unseen ids 5 and 8 gives 8 as fresh. The kept list is
                // 5 and 8: 3 is no longer unseen and drops out, 5 is still unseen and stays, and 8
                // joins, so "5,8" is written.
                var fresh = value.Data.Where(a => a.Unseen && !toasted.Contains(a.Id)).ToList();
                // Briefly unseen twice is still a trophy you saw once.
                var keep = toasted.Where(unseen.Contains).Concat(fresh.Select(a => a.Id))
                    .OrderBy(id => id).ToList();
                // This is written on the first run too, so the current unseen ids are recorded
                // without a toast. WriteState skips the save when the text has not changed.
                WriteState(AchievementsToastedKey, string.Join(',', keep));

                // A null raw value means a first run, which gets no toast.
                if (raw is not null && fresh.Count > 0)
                {
                    // A single achievement is named, with its description as the message; several
                    // are counted.
                    if (fresh.Count == 1)
                        Toast(NotificationKind.Achievements, $"You earned {fresh[0].Name}.",
                            fresh[0].Description, NotificationType.Success);
                    else
                        Toast(NotificationKind.Achievements, $"You earned {fresh.Count} achievements.",
                            type: NotificationType.Success);
                }
            }
            else if (result.Status != PaneStatus.Failed)
            {
                // Mirrors ApplyReports: only a Failed fetch keeps what was shown.
                _achievements = [];
                _achievementsUnseen = 0;
            }
        }

        /// <summary>Turns new Ignition notifications into toasts. The first
        /// successful load only seeds the "seen" set, so restarting OBVERA over
        /// a busy account doesn't spray old news across the screen. Reports
        /// have their own wording and are left out here.</summary>
        private void ToastNewIgnitionActivity()
        {
            // Without a source there is nothing to toast.
            if (_ignition == null) return;

            // Only unread notifications are considered. In the loop below, Add runs before the
            // report check, so report notifications are recorded as considered without ever
            // toasting. Because Where is lazy and Take stops after three toasts, unread ids past
            // the third are not added yet and can toast on a later refresh.
            var unread = _ignition.Notifications.Where(n => n.IsUnread).ToList();
            if (_ignitionIdsSeen == null)
            {
                _ignitionIdsSeen = unread.Select(n => n.Id).ToHashSet();
                return;
            }

            // A burst (first run after an update, or a long gap offline) gets
            // three toasts, not three screens of them.
            foreach (var n in unread.Where(n => _ignitionIdsSeen.Add(n.Id) && !IsReport(n)).Take(3))
                Toast(NotificationKind.IgnitionActivity,
                    n.Title ?? "New activity on Ignition.", n.Message);
        }

        // Log-out and token loss come down the same path as startup and
        // manual refresh: the user went anonymous, so the cache goes.
        private void ClearIgnition()
        {
            // _ignitionIdsSeen goes back to null, so the first load after the next sign-in only
            // seeds it again without toasting. The UiState toast marks for reports and
            // achievements are kept.
            _reports = [];
            _achievements = [];
            _reportsOpen = _achievementsUnseen = 0;
            _ignitionIdsSeen = null;
            // SignedOut is the marker OnIgnitionChanged uses to recognise a fresh sign-in.
            ReportsState = IgnitionPaneState.SignedOut;
            AchievementsState = IgnitionPaneState.SignedOut;
            Rebuild();
        }

        /// <summary>
        /// Both the SignedOut and NeedsSignIn statuses show as NeedsSignIn. Any status not listed
        /// counts as Failed.
        /// </summary>
        private static IgnitionPaneState StateFor(PaneStatus status) => status switch
        {
            PaneStatus.Ready => IgnitionPaneState.Ready,
            PaneStatus.SignedOut or PaneStatus.NeedsSignIn => IgnitionPaneState.NeedsSignIn,
            PaneStatus.Unavailable => IgnitionPaneState.Unavailable,
            _ => IgnitionPaneState.Failed
        };

        /// <summary>
        /// A missing source or a signed-out user clears everything. A change that finds the panes
        /// SignedOut while the user is logged in is treated as a sign-in and starts a fetch.
        /// </summary>
        private void OnIgnitionChanged()
        {
            if (_ignition?.IsLoggedIn != true) ClearIgnition();
            else if (ReportsState == IgnitionPaneState.SignedOut)
            {
                // The user just logged in; neither page has anything to show
                // from an anonymous look yet.
                ReportsState = AchievementsState = IgnitionPaneState.Loading;
                // Not awaited; RefreshIgnitionAsync logs its own failures, apart from
                // cancellation.
                _ = RefreshIgnitionAsync();
            }
            // Raised here because IsLoggedIn may have changed even when neither pane state did.
            RaiseIgnitionFlags();
            Rebuild();
        }

        /// <summary>
        /// Skips Ignition entirely when there is no source or nothing is unseen, by either the
        /// count or the flags.
        /// </summary>
        private async Task MarkAchievementsSeenAsync()
        {
            if (_ignition == null || (_achievementsUnseen == 0 && _achievements.All(a => !a.Unseen)))
                return;

            // Clear locally right away so the badge drops the moment the
            // user looks; Ignition is then told what they saw.
            _achievementsUnseen = 0;
            // Copies each achievement with Unseen cleared. If the server call below fails it is
            // only logged, and the next fetch brings back whatever Ignition still reports as
            // unseen.
            _achievements = _achievements.Select(a => a with { Unseen = false }).ToList();
            Rebuild();
            // Not cancellable, so marking achievements seen is not cut short by a pane switch.
            try { await _ignition.MarkAchievementsSeenAsync(CancellationToken.None); }
            catch (Exception ex)
            {
                _logger?.Log(LogLevel.Information, $"Notifications: marking achievements seen failed: {ex.Message}");
            }
        }

        // ── What the host reports ─────────────────────────────────────────────
        internal void SetUpdate(UpdateState state, string version, double progress)
        {
            // Example: progress moving from 0.4 to 0.5 leaves the timestamp alone; Downloading
            // changing to Ready renews it.
            if (state != _updateState || version != _updateVersion) _updateAt = _now();
            _updateState = state;
            _updateVersion = version;
            _updateProgress = progress;
            Rebuild();
        }

        /// <summary>
        /// The same text does nothing. Clearing to null removes the row but keeps the old
        /// timestamp.
        /// </summary>
        internal void SetRsFolderProblem(string? text)
        {
            if (text == _rsFolderProblem) return;
            // The timestamp is renewed only when a problem is reported, not when it clears.
            if (text is not null) _rsFolderAt = _now();
            _rsFolderProblem = text;
            Rebuild();
        }

        internal void SetPluginUpdates(int available, int staged)
        {
            // Nothing changes and nothing toasts when both counts are unchanged.
            if (available == _pluginsAvailable && staged == _pluginsStaged) return;
            // Toasts only when the staged count rises, e.g. 0 to 2 gives "2 plugin updates are
            // ready." A drop, or a change in available alone, updates the row silently.
            if (staged > _pluginsStaged)
                Toast(NotificationKind.AppUpdates,
                    staged == 1 ? "A plugin update is ready." : $"{staged} plugin updates are ready.",
                    "They load the next time you start OBVERA.", NotificationType.Success);
            _pluginsAvailable = available;
            _pluginsStaged = staged;
            // Renewed on any change, which also marks the row unread because PluginsSeenKey
            // changes.
            _pluginsAt = _now();
            Rebuild();
        }

        private void OnToastRecorded(ToastRecord record)
        {
            // Toasts of other kinds, such as reports or achievements, already have rows of their
            // own and are not kept as recent activity.
            if (record.Kind != NotificationKind.AppActivity) return;
            _recent.Insert(0, record);
            // Newest goes in front, so the removed entry is always the oldest.
            if (_recent.Count > RecentLimit) _recent.RemoveAt(_recent.Count - 1);
            Rebuild();
        }

        /// <summary>Toasts only announcements that are new AND unseen — and
        /// only once each. UiState remembers the highest id toasted, so the
        /// next launch doesn't say the same things again. The first load of
        /// an install establishes that mark without toasting.</summary>
        private void OnAnnouncementsChanged()
        {
            // Toasts only for announcements that are above the stored highest id and not
            // dismissed. Rebuild runs whatever happens.
            if (_announcements != null)
            {
                // "Unseen" here means not dismissed.
                var unseen = _announcements.All.Where(a => !a.IsDismissed).ToList();
                // The highest id is taken over all announcements, dismissed ones included, so
                // dismissing doesn't lower the mark.
                var highest = _announcements.All.Count == 0 ? 0 : _announcements.All.Max(a => a.Id);
                // A null mark is a first run. That run writes the mark only if announcements
                // exist, so an empty first load leaves the key unset and the next non-empty load
                // seeds instead of toasting.
                var last = ReadInt(AnnouncementsToastedKey);

                if (last is null)
                {
                    // First run: what's already there gets no toast.
                    if (_announcements.All.Count > 0)
                        WriteState(AnnouncementsToastedKey, highest.ToString());
                }
                else if (highest > last)
                {
                    // Example: mark 10 with ids 9, 11 and 12, where 12 is dismissed, writes 12 and
                    // toasts 11 alone, as a warning if it is critical. If every new one is
                    // dismissed, the mark still moves but nothing toasts.
                    WriteState(AnnouncementsToastedKey, highest.ToString());
                    var fresh = unseen.Where(a => a.Id > last).ToList();
                    if (fresh.Count == 1)
                        Toast(NotificationKind.Announcements, fresh[0].Title, fresh[0].Body,
                            fresh[0].IsCritical ? NotificationType.Warning : NotificationType.Information);
                    else if (fresh.Count > 1)
                        Toast(NotificationKind.Announcements,
                            $"{fresh.Count} new announcements from CalbeTor.");
                }
            }
            Rebuild();
        }

        /// <summary>
        /// Snapshots the seen keys for the update and plugin rows, and the instant for recent
        /// toasts. The folder row stays unread, and announcements are untouched.
        /// </summary>
        private void MarkAppSeen()
        {
            _appSeenAt = _now();
            _updateSeen = UpdateSeenKey;
            _pluginsSeen = PluginsSeenKey;
            Rebuild();
        }

        /// <summary>
        /// A change in either the state or the version gives a new key and makes the row unread
        /// again.
        /// </summary>
        private string UpdateSeenKey => $"{_updateState}:{_updateVersion}";
        private string PluginsSeenKey => $"{_pluginsAvailable}:{_pluginsStaged}";

        /// <summary>Mark all read marks the app's rows seen, dismisses the
        /// announcements and, when signed in, tells Ignition that its
        /// achievements and notifications were read.</summary>
        [RelayCommand]
        private async Task MarkAllRead()
        {
            // Local state clears first so the badge drops before any server call returns.
            MarkAppSeen();
            _announcements?.DismissAll();
            if (_ignition?.IsLoggedIn == true)
            {
                // Ignition is told only when signed in; each server failure is logged and does not
                // stop the rest.
                await MarkAchievementsSeenAsync();
                try { await _ignition.MarkAllReadAsync(); }
                catch (Exception ex)
                {
                    _logger?.Log(LogLevel.Information, $"Notifications: mark all read failed: {ex.Message}");
                }
            }
            // Rebuilds once more after the server calls; the activity rows read their unread flags
            // from the source's notification list.
            Rebuild();
        }

        [RelayCommand]
        private async Task OpenRow(NotificationRow? row)
        {
            // Only absolute https links are opened. AbsoluteLink also lets http through, but such
            // links are skipped here.
            if (row == null) return;
            var url = row.Link;
            if (url != null
                && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps)
            {
                try { OpenUrl(uri.AbsoluteUri); }
                catch (Exception ex)
                {
                    // Only the host is logged, not the full URL.
                    _logger?.Log(LogLevel.Warning, $"Notifications: couldn't open {uri.Host}: {ex.Message}");
                }
            }

            // An Ignition bulletin is marked read on the server too, so its
            // count there goes down as well.
            if (row.IgnitionId != null && row.IsUnread && _ignition != null)
            {
                // Of the rows built in this class, only ActivityRow sets IgnitionId. The mark-read
                // call happens whether or not the link opened.
                try { await _ignition.MarkReadAsync(row.IgnitionId); }
                catch (Exception ex)
                {
                    _logger?.Log(LogLevel.Information, $"Notifications: mark read failed: {ex.Message}");
                }
            }
        }

        // ── Building the rows ─────────────────────────────────────────────────
        private void Rebuild()
        {
            // One instant for the whole build, so every relative time in it agrees.
            var now = _now();

            // A null row means there is nothing to show for that status.
            var update = UpdateRow(now);
            var rsFolder = RsFolderRow(now);
            var plugins = PluginsRow(now);
            var announcements = _announcements?.All.Select(a => AnnouncementRow(a, now)).ToList()
                ?? [];
            var recent = _recent.Select(r => RecentRow(r, now)).ToList();
            // Each Ignition list is empty while signed out, even if cached data is still held. A
            // report is unread when its id is above _reportsSeenId.
            var reports = IsLoggedIn ? _reports.Select(r => ReportRow(r, r.Id > _reportsSeenId, now)).ToList() : [];
            var achievements = IsLoggedIn ? _achievements.Select(a => AchievementRow(a, now)).ToList() : [];
            var activity = IsLoggedIn && _ignition != null
                ? _ignition.Notifications.Where(n => !IsReport(n)).Select(n => ActivityRow(n, now)).ToList()
                : [];

            // A deadline is the row that must not be missed, so it goes up
            // top with an update that is ready or has failed.
            var needsYou = new List<NotificationRow>();
            // The update row goes to NeedsYou when Ready or Error and to FromApp otherwise, never
            // both. Reports with a deadline go to NeedsYou, and the rest go to Everything.
            var updateNeedsYou = _updateState is UpdateState.Ready or UpdateState.Error;
            if (updateNeedsYou && update != null) needsYou.Add(update);
            needsYou.AddRange(reports.Where(r => r.HasDeadline));

            var fromApp = new List<NotificationRow>();
            if (rsFolder != null) fromApp.Add(rsFolder);
            if (!updateNeedsYou && update != null) fromApp.Add(update);
            if (plugins != null) fromApp.Add(plugins);
            // Dismissed announcements are left out here, and only the three newest recent toasts
            // are offered.
            fromApp.AddRange(announcements.Where(a => !a.IsDimmed));
            // The cut to five keeps this order: folder, update, plugins, announcements, recent.
            // For example, a folder row, a plugins row and four open announcements make 6, so the
            // fifth announcement is dropped and no recent toast shows.
            fromApp.AddRange(recent.Take(3));

            // Only unread achievements appear on Everything. Unread rows sort first and then
            // newest first, and a row with no time sorts last within its group.
            var everything = reports.Where(r => !r.HasDeadline)
                .Concat(achievements.Where(a => a.IsUnread))
                .Concat(activity)
                .OrderByDescending(r => r.IsUnread)
                .ThenByDescending(r => r.At ?? DateTimeOffset.MinValue)
                .ToList();

            // The App pane always lists the status rows, whatever state the update is in.
            var appStatus = new List<NotificationRow>();
            if (rsFolder != null) appStatus.Add(rsFolder);
            if (update != null) appStatus.Add(update);
            if (plugins != null) appStatus.Add(plugins);

            // All collections are refilled in one pass, so the panes never show a mix of old and
            // new state.
            Replace(NeedsYou, needsYou);
            Replace(FromApp, fromApp.Take(EverythingSectionLimit));
            Replace(FromIgnition, everything.Take(EverythingSectionLimit));
            Replace(AppStatus, appStatus);
            Replace(AnnouncementRows, announcements);
            Replace(RecentRows, recent);
            Replace(ReportRows, reports);
            Replace(AchievementRows, achievements);
            // Counted from the full lists, not from the five-row Everything cuts.
            BadgeCount = CountBadge(update, plugins, rsFolder, recent, activity);

            // See the Has… flags: these are raised by hand because nothing else notifies them.
            foreach (var p in new[] { nameof(HasNeedsYou), nameof(HasFromApp), nameof(HasFromIgnition),
                nameof(HasAppStatus), nameof(HasAnnouncementRows), nameof(HasRecentRows),
                nameof(HasReportRows), nameof(HasAchievementRows), nameof(IsEverythingEmpty), nameof(IsAppEmpty) })
                OnPropertyChanged(p);
            // Flags such as ShowReportsEmpty depend on the row counts just replaced.
            RaiseIgnitionFlags();
        }

        /// <summary>
        /// Example with every kind enabled: a folder problem (1), an unread update (1), two open
        /// announcements (2) and three unread recent toasts (3) give 7. Reports add _reportsOpen,
        /// the open count, not the rows marked unread.
        /// </summary>
        private int CountBadge(NotificationRow? update, NotificationRow? plugins, NotificationRow? rsFolder,
            List<NotificationRow> recent, List<NotificationRow> activity)
        {
            var count = 0;
            // The folder row counts no matter what the preferences say.
            if (rsFolder != null) count++; // the app can't scan without it
            // `?? false` binds tighter than `?:`, so each term is 1 only when its row exists and
            // is unread.
            if (_prefs.Badge(NotificationKind.AppUpdates))
                count += (update?.IsUnread ?? false ? 1 : 0) + (plugins?.IsUnread ?? false ? 1 : 0);
            if (_prefs.Badge(NotificationKind.Announcements))
                count += _announcements?.OpenCount ?? 0;
            if (_prefs.Badge(NotificationKind.AppActivity))
                count += recent.Count(r => r.IsUnread);
            if (IsLoggedIn)
            {
                if (_prefs.Badge(NotificationKind.Reports)) count += _reportsOpen;
                if (_prefs.Badge(NotificationKind.Achievements)) count += _achievementsUnseen;
                if (_prefs.Badge(NotificationKind.IgnitionActivity)) count += activity.Count(a => a.IsUnread);
            }
            return count;
        }

        /// <summary>
        /// Shown only while Downloading, Ready or Error; any other state gives null.
        /// </summary>
        private NotificationRow? UpdateRow(DateTimeOffset now)
        {
            var show = _updateState is UpdateState.Downloading or UpdateState.Ready or UpdateState.Error;
            var unread = _updateSeen != UpdateSeenKey;
            // The trailing space lets "Update v1.2 is ready" and "Update is ready" both read
            // right; the Downloading title trims it off instead.
            var version = string.IsNullOrEmpty(_updateVersion) ? "" : $"v{_updateVersion} ";

            // Progress is a fraction: 0.42 shows as "42%" in the message (culture formatting
            // applies) and as 42 in the progress bar below. Zero progress leaves the percentage
            // out.
            var (title, message, accent, icon) = _updateState switch
            {
                UpdateState.Downloading => ($"Downloading {version}".TrimEnd(),
                    _updateProgress > 0 ? $"{_updateProgress:P0}. You pick when to restart." : "You pick when to restart.",
                    NotificationRow.Brushes.Info, NotificationRow.Icons.Update),
                UpdateState.Ready => ($"Update {version}is ready",
                    "Restart now, or it installs when you close OBVERA.",
                    NotificationRow.Brushes.Success, NotificationRow.Icons.Update),
                UpdateState.Error => ("Update failed",
                    "The check or download didn't finish. Details are in the activity log.",
                    NotificationRow.Brushes.Danger, NotificationRow.Icons.Error),
                _ => (null, null, null, null)
            };
            if (!show || title == null) return null;

            // Ready offers Restart and Error offers Retry; a download in progress has no action.
            return new NotificationRow
            {
                Key = "update", Kind = NotificationKind.AppUpdates,
                Icon = icon, Accent = accent!, Title = title, Message = message!,
                Progress = _updateState == UpdateState.Downloading ? _updateProgress * 100 : null,
                IsUnread = unread,
                ActionLabel = _updateState switch
                {
                    UpdateState.Ready => "Restart now",
                    UpdateState.Error => "Retry",
                    _ => null
                },
                ActionCommand = _updateState switch
                {
                    UpdateState.Ready => RestartUpdateCommand,
                    UpdateState.Error => RetryUpdateCommand,
                    _ => null
                },
                At = _updateAt, TimeText = RelativeTime.Format(_updateAt, now)
            };
        }

        /// <summary>
        /// Always unread and shown without a time. It is filed under AppUpdates, but CountBadge
        /// counts it apart from the preferences.
        /// </summary>
        private NotificationRow? RsFolderRow(DateTimeOffset now) => _rsFolderProblem == null ? null
            : new NotificationRow
            {
                Key = "rs-folder", Kind = NotificationKind.AppUpdates, Icon = NotificationRow.Icons.Folder,
                Accent = NotificationRow.Brushes.Warning, Title = _rsFolderProblem,
                Message = "Song lists stay empty until OBVERA knows where Rocksmith 2014 is.",
                ActionLabel = "Choose folder", ActionCommand = ChooseRsFolderCommand,
                IsUnread = true, At = _rsFolderAt, TimeText = ""
            };

        /// <summary>
        /// Example: available 1 and staged 2 give the title "3 plugin updates" and the message "2
        /// load next start, 1 ready to install." The button label shows only when something is
        /// still available to install.
        /// </summary>
        private NotificationRow? PluginsRow(DateTimeOffset now)
        {
            if (_pluginsAvailable == 0 && _pluginsStaged == 0) return null;

            var parts = new List<string>();
            // The wording differs for one and many: "1 loads next start" against "2 load next
            // start".
            if (_pluginsStaged > 0) parts.Add(_pluginsStaged == 1 ? "1 loads next start" : $"{_pluginsStaged} load next start");
            if (_pluginsAvailable > 0) parts.Add(_pluginsAvailable == 1 ? "1 ready to install" : $"{_pluginsAvailable} ready to install");
            var total = _pluginsAvailable + _pluginsStaged;

            return new NotificationRow
            {
                Key = "plugins", Kind = NotificationKind.AppUpdates, Icon = NotificationRow.Icons.Plugin,
                Accent = NotificationRow.Brushes.Info,
                Title = total == 1 ? "Plugin update" : $"{total} plugin updates",
                Message = string.Join(", ", parts) + ".",
                ActionLabel = _pluginsAvailable > 0 ? "Open Plugins" : null, ActionCommand = OpenPluginsCommand,
                IsUnread = _pluginsSeen != PluginsSeenKey,
                At = _pluginsAt, TimeText = RelativeTime.Format(_pluginsAt, now)
            };
        }

        /// <summary>
        /// A dismissed announcement stays as a dimmed, read row with no close button. Its link
        /// button shows only when it has a link.
        /// </summary>
        private NotificationRow AnnouncementRow(AnnouncementItem a, DateTimeOffset now) => new()
        {
            Key = $"announcement-{a.Id}", Kind = NotificationKind.Announcements,
            Icon = NotificationRow.Icons.Megaphone, Accent = a.Background,
            Title = a.Title, Message = a.Body,
            IsUnread = !a.IsDismissed, IsDimmed = a.IsDismissed,
            ActionLabel = a.HasLink ? a.LinkLabel : null,
            ActionCommand = _announcements?.OpenLinkCommand, ActionParameter = a,
            CloseCommand = a.IsDismissed ? null : _announcements?.DismissCommand, CloseParameter = a,
            At = a.PostedAt, TimeText = RelativeTime.Format(a.PostedAt, now)
        };

        /// <summary>
        /// The key combines the timestamp with the title's hash; the hash is only compared within
        /// this process. A toast is unread when it came after the app rows were last marked seen.
        /// </summary>
        private NotificationRow RecentRow(ToastRecord r, DateTimeOffset now) => new()
        {
            // Time alone doesn't tell a burst of toasts apart, so the title joins in.
            Key = $"recent-{r.At.UtcTicks}-{r.Title.GetHashCode()}",
            Kind = NotificationKind.AppActivity,
            Icon = r.Type switch { NotificationType.Error => NotificationRow.Icons.Error,
                NotificationType.Warning => NotificationRow.Icons.Warning,
                NotificationType.Success => NotificationRow.Icons.Check, _ => NotificationRow.Icons.Activity },
            Accent = r.Type switch { NotificationType.Error => NotificationRow.Brushes.Danger,
                NotificationType.Warning => NotificationRow.Brushes.Warning,
                NotificationType.Success => NotificationRow.Brushes.Success, _ => NotificationRow.Brushes.Muted },
            Title = r.Title, Message = r.Message, IsUnread = r.At > _appSeenAt,
            At = r.At, TimeText = RelativeTime.Format(r.At, now)
        };

        /// <summary>
        /// A closing date turns the accent to danger and adds the deadline text. The message is
        /// "Reason: Explanation", or just the reason when there is no explanation.
        /// </summary>
        private static NotificationRow ReportRow(IgnitionReport r, bool isNew, DateTimeOffset now) => new()
        {
            Key = $"report-{r.Id}", Kind = NotificationKind.Reports,
            Icon = NotificationRow.Icons.Flag,
            Accent = r.ClosesAt != null ? NotificationRow.Brushes.Danger : NotificationRow.Brushes.Warning,
            Title = TitleOf(r), Message = string.IsNullOrWhiteSpace(r.Explanation) ? r.Reason : $"{r.Reason}: {r.Explanation}",
            IsUnread = isNew,
            DeadlineText = r.ClosesAt is { } closes ? RelativeTime.Deadline(closes, now) : null,
            Link = r.Url, At = r.CreatedAt, TimeText = RelativeTime.Format(r.CreatedAt, now)
        };

        /// <summary>
        /// Unread simply follows Ignition's unseen flag, or the local clear done in
        /// MarkAchievementsSeenAsync.
        /// </summary>
        private static NotificationRow AchievementRow(IgnitionAchievement a, DateTimeOffset now) => new()
        {
            Key = $"achievement-{a.Id}", Kind = NotificationKind.Achievements,
            Icon = NotificationRow.Icons.Trophy, Accent = NotificationRow.Brushes.Gold,
            Title = a.Name, Message = a.Description, IsUnread = a.Unseen,
            At = a.UnlockedAt, TimeText = RelativeTime.Format(a.UnlockedAt, now)
        };

        /// <summary>
        /// CreatedAt arrives as text. If it can't be parsed, At is null and the row sorts last
        /// among its peers on Everything.
        /// </summary>
        private static NotificationRow ActivityRow(IgnitionNotification n, DateTimeOffset now)
        {
            // Parsed with the current culture's rules.
            DateTimeOffset? when = DateTimeOffset.TryParse(n.CreatedAt, out var t) ? t : null;
            return new NotificationRow
            {
                Key = "ignition-" + n.Id, Kind = NotificationKind.IgnitionActivity,
                Icon = NotificationRow.Icons.Bell, Accent = NotificationRow.Brushes.Ignition,
                Title = n.Title ?? "Ignition", Message = n.Message, Link = AbsoluteLink(n.Link),
                IgnitionId = n.Id, IsUnread = n.IsUnread,
                At = when, TimeText = RelativeTime.Format(when, now)
            };
        }

        /// <summary>Ignition's links may come bare, without the API prefix.
        /// Relative links are resolved against Ignition's API root; absolute
        /// http(s) ones pass through. A link that can't be resolved yields
        /// null.</summary>
        internal static string? AbsoluteLink(string? link)
        {
            // Null, empty or blank links yield null.
            if (string.IsNullOrWhiteSpace(link)) return null;
            // An absolute http or https link passes through unchanged; other schemes fall through
            // to relative resolution.
            if (Uri.TryCreate(link, UriKind.Absolute, out var absolute)
                && absolute.Scheme is "https" or "http")
                return absolute.AbsoluteUri;
            // Resolved by Uri's rules against the base returned by IgnitionSite.At. A link like
            // "songs/12" is added after the base's last slash, while one starting with "/"
            // replaces the whole base path.
            return Uri.TryCreate(new Uri(IgnitionSite.At("https://ignition.example/api/v1/")), link, out var joined)
                ? joined.AbsoluteUri : null;
        }

        /// <summary>
        /// Group is checked first and Category only when Group is null; the match ignores case, and
        /// both being null is not a report.
        /// </summary>
        private static bool IsReport(IgnitionNotification n)
            => string.Equals(n.Group ?? n.Category, "reports", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Examples: "Artist - Title", or just "Title" when there is no artist, or "Your CDLC" when
        /// there is no title.
        /// </summary>
        private static string TitleOf(IgnitionReport r)
        {
            var title = r.Subject?.Title;
            return string.IsNullOrEmpty(title) ? "Your CDLC"
                : (string.IsNullOrEmpty(r.Subject?.Artist) ? title : $"{r.Subject.Artist} - {title}");
        }

        // The message and the toast's colour (Information by default) can
        // each be left out.
        private void Toast(NotificationKind kind, string title, string? message = null,
            NotificationType type = NotificationType.Information)
            => _toasts?.Show(kind, title, message, type);

        // Opening the bell refreshes Ignition unless it was asked within the
        // last half minute; closing it marks the app's rows as seen.
        partial void OnIsOpenChanged(bool value)
        {
            // Opening refreshes Ignition unless the last refresh started under 30 seconds ago,
            // e.g. 20 seconds ago skips it. Reopening on the Achievements pane marks them seen
            // again.
            if (value)
            {
                // Not awaited; RefreshIgnitionAsync handles its own failures, apart from
                // cancellation.
                if (_now() - _lastRefresh > TimeSpan.FromSeconds(30))
                    _ = RefreshIgnitionAsync();
                if (Pane == NotificationPane.Achievements)
                    _ = MarkAchievementsSeenAsync();
            }
            else
                MarkAppSeen();
        }

        /// <summary>
        /// Each state change re-announces the computed Show… flags.
        /// </summary>
        partial void OnReportsStateChanged(IgnitionPaneState value) => RaiseIgnitionFlags();

        partial void OnAchievementsStateChanged(IgnitionPaneState value) => RaiseIgnitionFlags();

        /// <summary>
        /// Also called from Rebuild and OnIgnitionChanged, so it may fire several times in one
        /// update.
        /// </summary>
        private void RaiseIgnitionFlags()
        {
            // After the flags are raised, a Reports or Achievements pane whose feed became
            // Unavailable is switched back to Everything, which in turn notifies the pane flags.
            foreach (var p in new[]
            {
                nameof(IsLoggedIn), nameof(ShowIgnitionSignIn), nameof(ShowReportsRail),
                nameof(ShowAchievementsRail), nameof(ShowReportsSignInAgain), nameof(ShowAchievementsSignInAgain),
                nameof(ShowReportsEmpty), nameof(ShowAchievementsEmpty), nameof(ShowReportsFailed),
                nameof(ShowAchievementsFailed), nameof(IsEverythingEmpty)
            }) OnPropertyChanged(p);

            // A page that can't be fetched is closed.
            if ((Pane == NotificationPane.Reports && !ShowReportsRail)
                || (Pane == NotificationPane.Achievements && !ShowAchievementsRail))
                Pane = NotificationPane.Everything;
        }

        // Clears first, then adds, keeping the bound collection instance.
        private static void Replace(ObservableCollection<NotificationRow> target, IEnumerable<NotificationRow> rows)
        {
            // The view sees a reset and then one add per row.
            target.Clear();
            foreach (var row in rows) target.Add(row);
        }

        // ── UiState helpers ───────────────────────────────────────────────────
        // A save failure is logged, not raised.

        private int? ReadInt(string key)
            => _settings.UiState.TryGetValue(key, out var raw) && int.TryParse(raw, out var value) ? value : null;

        /// <summary>
        /// Example: "3, x,5,,-2" parses to {3, 5}, since text that is not a number becomes -1 and
        /// is filtered out with the other non-positive ids.
        /// </summary>
        private static HashSet<int> ParseIds(string? raw) => string.IsNullOrWhiteSpace(raw) ? []
            : raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, out var id) ? id : -1).Where(id => id > 0).ToHashSet();

        private void WriteState(string key, string value)
        {
            // An unchanged value skips the file save, so routine refreshes don't rewrite the
            // settings each time.
            if (_settings.UiState.TryGetValue(key, out var old) && old == value) return;
            // The in-memory value is kept even if the save below fails.
            _settings.UiState[key] = value;
            try { _settings.SaveSettingsToFile(); }
            catch (Exception ex)
            {
                // Logged rather than raised, so a settings write can't break a refresh or a toast.
                _logger?.Log(LogLevel.Information, $"Notifications: couldn't save state: {ex.Message}");
            }
        }
    }
}
