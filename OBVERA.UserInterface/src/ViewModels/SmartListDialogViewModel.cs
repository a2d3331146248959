/*
 * Loads the shared song collection, turns rules into editable rows, and rebuilds a ranked preview
 * whenever a rule, the order, the limit or the profile's play stats change. InitializeAsync sets
 * _initializing so that rule edits and property-change hooks do nothing during setup. It clears
 * the flag just before choosing a profile, so that choice starts LoadStatsAsync, which passes the
 * profile's stats with the songs to ProfileService.ApplyStats and then refreshes. RefreshPreview
 * fills _selected, and _selected drives the preview rows, the write button text and whether Write
 * can run. Write sends the selected songs' keys to the writer off the UI thread and reports the
 * outcome through StatusText and OnWritten.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;
using OBVERA.LocalTools.Tags;
using OBVERA.UserInterface.Strings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>
/// Backs SmartListDialog: a set of rules (AND-joined) with an order and a limit,
/// a live preview of what would go in, and a write to one of the Rocksmith
/// song lists.
/// </summary>
public partial class SmartListDialogViewModel : ViewModelBase
{
    private readonly SharedData _sharedData;
    private readonly AppSettings _appSettings;
    private readonly ProfileService _profileService;
    private readonly ProfileSongListWriter _writer;
    private readonly SongUserDataStore _userData;
    private readonly TagService _tagService;
    private readonly ILoggingService _logger;

    public SmartListDialogViewModel(
        SharedData sharedData,
        AppSettings appSettings,
        ProfileService profileService,
        ProfileSongListWriter writer,
        SongUserDataStore userData,
        TagService tagService,
        ILoggingService logger)
    {
        _sharedData = sharedData;
        _appSettings = appSettings;
        _profileService = profileService;
        _writer = writer;
        _userData = userData;
        _tagService = tagService;
        _logger = logger;
        // These assignments run after the property initializers further down, so the profile
        // service replaces the empty defaults; both stay settable for hosts and tests.
        EnumerateProfiles = _profileService.EnumerateAllProfiles;
        ReadStats = path => _profileService.ReadSongStatsAsync(path);

        // The game's favourites and its six song lists, in the order the game shows them.
        Lists.Add(new SmartListTargetChoice(ProfileListType.Favorites, "Favorites"));
        // Relies on SongList1 to SongList6 being consecutive enum values, e.g. i = 3 gives
        // SongList1 + 2; Favorites stays at index 0 as the fallback target.
        for (var i = 1; i <= 6; i++)
            Lists.Add(new SmartListTargetChoice(ProfileListType.SongList1 + (i - 1), $"Song List {i}"));
    }

    /// <summary>
    /// The songs that are matched and that receive play stats; _selected holds the ordered,
    /// truncated matches and stays empty until the first refresh, so Write starts disabled.
    /// </summary>
    private List<Song> _songs = new();
    private List<SmartListMatch> _selected = new();
    /// <summary>
    /// While true, RefreshPreview and RuleChanged return early and a profile change starts no stats
    /// read.
    /// </summary>
    private bool _initializing;

    public ObservableCollection<SmartListTargetChoice> Lists { get; } = new();
    public ObservableCollection<SmartListProfileChoice> Profiles { get; } = new();
    public ObservableCollection<SmartRuleRowViewModel> Rules { get; } = new();
    public ObservableCollection<SmartListPreviewRow> Preview { get; } = new();

    /// <summary>The order labels, one per <see cref="SmartListOrder"/> member in its order.</summary>
    public string[] OrderOptions { get; } = new[]
    {
        SongLocalization.SmartListOrderLowestMasteryFirst,
        SongLocalization.SmartListOrderOldestPlayedFirst,
        SongLocalization.SmartListOrderRandom,
    };

    /// <summary>Tag names the tag rule can offer.</summary>
    public List<string> TagNames { get; private set; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    private SmartListTargetChoice? _selectedList;

    [ObservableProperty] private SmartListProfileChoice? _selectedProfile;

    /// <summary>
    /// Index into OrderOptions, cast straight to SmartListOrder; RefreshPreview clamps it to the
    /// options' range.
    /// </summary>
    [ObservableProperty] private int _orderIndex;

    /// <summary>
    /// Nullable so a cleared input is allowed; RefreshPreview treats null as DefaultLimit and
    /// truncates fractions when casting to int.
    /// </summary>
    [ObservableProperty] private decimal? _limit = SmartListRules.DefaultLimit;

    [ObservableProperty] private int _matchCount;

    [ObservableProperty] private string? _matchText;

    /// <summary>The headline's tail, e.g. "· the first 20 go in the list".</summary>
    [ObservableProperty] private string? _fitText;

    [ObservableProperty] private string? _statusText;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(WriteCommand))]
    private bool _isBusy;

    public int MaxLimit => SmartListRules.MaxSongsPerList;

    /// <summary>
    /// The write button, with the number of songs it is about to write.
    /// </summary>
    public string WriteButtonText =>
        _selected.Count == 0
            ? "Write"
            : $"Write {_selected.Count} song{(_selected.Count == 1 ? "" : "s")} to {SelectedList?.Name}";

    /// <summary>The list was written; the host reloads it from the selected profile.</summary>
    public Action<string, ProfileListType>? OnWritten { get; set; }

    public Action? OnCancel { get; set; }

    public Func<IReadOnlyList<DiscoveredProfile>> EnumerateProfiles { get; set; } = () => Array.Empty<DiscoveredProfile>();

    public Func<string, Task<IReadOnlyDictionary<string, ProfileSongStats>>> ReadStats { get; set; } =
        _ => Task.FromResult<IReadOnlyDictionary<string, ProfileSongStats>>(new Dictionary<string, ProfileSongStats>());

    /// <summary>Injectable clock, for deterministic tests of the windows.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;

    /// <summary>Random source for the ordering; settable for deterministic tests.</summary>
    public Random? Random { get; set; }

    public async Task InitializeAsync(
        IEnumerable<SmartRule>? rules = null,
        SmartListOrder order = SmartListOrder.LeastRecentlyPlayed,
        int limit = SmartListRules.DefaultLimit,
        ProfileListType? list = null,
        string? profilePath = null)
    {
        _initializing = true;
        try
        {
            // ToList builds a new list, so filtering and ordering here don't reorder the shared
            // collection.
            _songs = _sharedData.ReadCollection(c => c.ToList());

            Rules.Clear();
            // Null rules give one mastery 40–65 rule; an empty sequence gives no rows at all.
            foreach (var rule in rules ?? new SmartRule[] { new MasteryBetweenRule(40, 65) })
                AddRow(SmartRuleRowViewModel.From(rule, this));

            OrderIndex = (int)order;
            Limit = SmartListRules.ClampLimit(limit);
            // A null list leaves SelectedList unset, which keeps Write disabled; an unknown type
            // falls back to Favorites.
            if (list is { } target)
                SelectedList = Lists.FirstOrDefault(l => l.Type == target) ?? Lists[0];

            // Load the local store unless it holds edits that haven't been saved yet.
            if (!_userData.HasPendingSave)
                await _userData.LoadAsync();
            // TagNames has a plain setter, so the change is raised by hand for the binding.
            TagNames = _tagService.GetUserTagsWithCounts().Select(t => t.Tag.Name).ToList();
            OnPropertyChanged(nameof(TagNames));

            var profiles = await Task.Run(() => EnumerateProfiles());
            Profiles.Clear();
            // Profiles without a PrfldbPath are skipped, since that path is what stats reads and
            // writes use; an unnamed player is shown as "Steam ID " plus the id.
            foreach (var p in profiles.Where(p => !string.IsNullOrEmpty(p.PrfldbPath)))
            {
                Profiles.Add(new SmartListProfileChoice(
                    p.PlayerName ?? "Steam ID " + p.SteamUserId,
                    p.PrfldbPath!));
            }

            // The configured profile may be a file the folder scan didn't list.
            var want = profilePath ?? _appSettings.RsProfilePath;
            // The wanted path is added, labelled by its file name, only when no listed profile
            // matches it case-insensitively and the file exists.
            if (!string.IsNullOrEmpty(want) &&
                Profiles.All(p => !PathEquals(p.Path, want)) &&
                File.Exists(want))
            {
                Profiles.Add(new SmartListProfileChoice(Path.GetFileName(want), want));
            }

            // Cleared before the assignment so OnSelectedProfileChanged starts the stats read,
            // which ends in a preview refresh.
            _initializing = false;
            SelectedProfile = Profiles.FirstOrDefault(p => PathEquals(p.Path, want))
                              ?? Profiles.FirstOrDefault();

            // With no profile no stats read runs, so the preview is built here instead.
            if (SelectedProfile == null)
            {
                StatusText = "No Rocksmith profile found. Pick one in Profile Song Lists first.";
                RefreshPreview();
            }
        }
        finally
        {
            // Also clears the flag when setup throws, so later edits still refresh the preview.
            _initializing = false;
        }
    }

    /// <summary>The pending stats read started by a profile change; awaitable for tests.</summary>
    public Task StatsLoad { get; private set; } = Task.CompletedTask;

    private async Task LoadStatsAsync(string path)
    {
        // IsBusy disables Write while the stats are read.
        IsBusy = true;
        StatusText = "Reading play stats...";
        try
        {
            var stats = await ReadStats(path);
            // If the user picked another profile while this read was pending, its stats are
            // dropped; the finally block still refreshes.
            if (!PathEquals(SelectedProfile?.Path, path))
                return; // the player changed while the profile was being read

            ProfileService.ApplyStats(_songs, stats);
            StatusText = stats.Count == 0 ? "No play stats in this profile yet." : string.Empty;
        }
        catch (Exception ex)
        {
            // A failed read is logged as a warning, and the preview is rebuilt from the songs as
            // they already are.
            _logger?.Log(LogLevel.Warning, "Smart list: couldn't read play stats: " + ex.Message);
            StatusText = "Couldn't read play stats from this profile.";
        }
        finally
        {
            IsBusy = false;
            RefreshPreview();
        }
    }

    [RelayCommand]
    private void AddRule()
    {
        // A new blank row; it joins with "Where" or "and" depending on its position.
        AddRow(new SmartRuleRowViewModel(this));
        RefreshPreview();
    }

    internal void RemoveRule(SmartRuleRowViewModel row)
    {
        Rules.Remove(row);
        // Renumbers the joins so that, after the first row is removed, the new first row reads
        // "Where".
        UpdateJoins();
        RefreshPreview();
    }

    private void AddRow(SmartRuleRowViewModel row)
    {
        Rules.Add(row);
        UpdateJoins();
    }

    private void UpdateJoins()
    {
        // Three rows read "Where", "and", "and", matching the AND join of all rules.
        for (var i = 0; i < Rules.Count; i++)
            Rules[i].JoinText = i == 0 ? "Where" : "and";
    }

    /// <summary>
    /// Called by rule rows when they are edited; ignored during InitializeAsync.
    /// </summary>
    internal void RuleChanged()
    {
        if (!_initializing)
            RefreshPreview();
    }

    /// <summary>
    /// Rows whose ToRule returns null are dropped by OfType, so incomplete rows don't take part in
    /// matching.
    /// </summary>
    public IReadOnlyList<SmartRule> CurrentRules() =>
        Rules.Select(r => r.ToRule()).OfType<SmartRule>().ToList();

    public IReadOnlyList<SmartListMatch> SelectedSongs => _selected;

    public void RefreshPreview()
    {
        if (_initializing)
            return;

        var now = Now();
        // Clamping keeps an out-of-range index on a valid order instead of producing an undefined
        // enum value.
        var order = (SmartListOrder)Math.Clamp(OrderIndex, 0, OrderOptions.Length - 1);
        var matches = SmartListRules.Match(
            _songs,
            CurrentRules(),
            now,
            RatingOf,
            TagsOf,
            order);
        // The cast truncates, e.g. 20.5 gives 20; null falls back to DefaultLimit.
        var limit = (int)(Limit ?? SmartListRules.DefaultLimit);
        _selected = SmartListRules.Take(SmartListRules.Order(matches, order, Random), limit);

        MatchCount = matches.Count;
        MatchText = matches.Count == 1
            ? "1 song matches"
            : $"{matches.Count} songs match";
        // Example: 35 matches and 20 selected give "· the first 20 go in the list"; 12 matches
        // with a limit of 20 give "· all 12 fit"; no matches give an empty tail.
        FitText = matches.Count == 0
            ? string.Empty
            : matches.Count <= _selected.Count
                ? $"· all {matches.Count} fit"
                : $"· the first {_selected.Count} go in the list";

        Preview.Clear();
        var rank = 0;
        foreach (var match in _selected)
        {
            var (badgeBg, badgeFg) = BadgeBrushes(match.Arrangement.BadgeLetter);
            Preview.Add(new SmartListPreviewRow(
                ++rank,
                match.Arrangement.BadgeLetter,
                badgeBg,
                badgeFg,
                match.Song.Title.Value,
                match.Song.ArtistName.Value,
                match.Arrangement.Mastery is { } m ? $"{m * 100:0}%" : "-",
                SmartListRules.Ago(match.Arrangement.LastPlayed, now)));
        }

        // Both the button text and CanWrite read _selected, which isn't observable, so both are
        // raised by hand.
        OnPropertyChanged(nameof(WriteButtonText));
        WriteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The local store's rating wins; the song's own rating is used when the store is null or
    /// returns null.
    /// </summary>
    private int RatingOf(Song song) =>
        _userData?.GetRating(song) ?? song.Rating;

    private IReadOnlyList<string> TagsOf(Song song) =>
        _tagService?.GetUserTagNames(song) ?? song.TagNames;

    /// <summary>
    /// Every condition here is also re-checked inside Write.
    /// </summary>
    private bool CanWrite() =>
        !IsBusy && _selected.Count > 0 && SelectedProfile != null && SelectedList != null;

    [RelayCommand(CanExecute = nameof(CanWrite))]
    private async Task Write()
    {
        if (SelectedProfile == null || SelectedList == null || _selected.Count == 0)
            return;

        // The path and list are captured before the await, so OnWritten reports the target that
        // was written.
        var path = SelectedProfile.Path;
        var list = SelectedList.Type;
        // Keys keep the preview's order and limit.
        var keys = _selected.Select(m => m.Song.DlcKey).ToList();

        IsBusy = true;
        StatusText = "Backing up and writing...";
        try
        {
            var result = await Task.Run(() => _writer.WriteAsync(path, list, keys));
            // Only Succeeded reaches OnWritten; the other results only set a status message.
            StatusText = result switch
            {
                SongListWriteResult.Succeeded => $"Wrote {keys.Count} songs to {SelectedList.Name}.",
                SongListWriteResult.GameRunning => "Rocksmith is running. Close it, then write the list.",
                SongListWriteResult.BackupFailed => "Couldn't back up your profile, so nothing was written.",
                SongListWriteResult.ReadFailed => "Couldn't read that profile, so nothing was written.",
                _ => "Couldn't write the profile. A backup was made first; check the log.",
            };
            if (result == SongListWriteResult.Succeeded)
                OnWritten?.Invoke(path, list);
        }
        catch (Exception ex)
        {
            // An exception is logged as an error and its message is shown; IsBusy is still cleared
            // below.
            _logger?.Log(LogLevel.Error, "Smart list write failed: " + ex.Message);
            StatusText = "Write failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => OnCancel?.Invoke();

    /// <summary>
    /// An empty or null first path never matches; the comparison ignores case.
    /// </summary>
    private static bool PathEquals(string? a, string b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The arrangement badge's brushes.</summary>
    public static (IBrush Background, IBrush Foreground) BadgeBrushes(string letter)
    {
        // Lead, rhythm and bass letters get their own colours; any other letter gets grey.
        var hex = letter switch
        {
            "L" => "E5A93D",
            "R" => "34C77B",
            "B" => "56A8F5",
            _ => "99A5BE",
        };
        // The same colour twice, as an ARGB hex string: alpha 0x26 (about 15% opacity) for the
        // background and fully opaque for the foreground.
        return (
            new ImmutableSolidColorBrush(Color.Parse("#26" + hex)),
            new ImmutableSolidColorBrush(Color.Parse("#FF" + hex)));
    }

    /// <summary>
    /// The button text names the target list, so a new list changes it.
    /// </summary>
    partial void OnSelectedListChanged(SmartListTargetChoice? value) =>
        OnPropertyChanged(nameof(WriteButtonText));

    partial void OnSelectedProfileChanged(SmartListProfileChoice? value)
    {
        // Profile changes made during setup are ignored; InitializeAsync clears the flag before
        // its own selection.
        if (!_initializing && value != null)
            StatsLoad = LoadStatsAsync(value.Path);
    }

    /// <summary>
    /// Order and limit changes refresh directly; RefreshPreview itself skips refreshes while
    /// initializing.
    /// </summary>
    partial void OnOrderIndexChanged(int value) => RefreshPreview();

    partial void OnLimitChanged(decimal? value) => RefreshPreview();
}
