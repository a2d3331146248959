/*
 * Lists duplicate songs so the user can tick copies and delete them. The view model asks
 * messySongsLoader for songs with siblings, builds a DuplicateGroup per qualifying group holding
 * DuplicateFlatGroup rows (copies sharing a sibling hash), and shows them through a grouped,
 * sorted DataGridCollectionView. The keep-newest command ranks songs with DuplicateSelectionRules
 * and writes each row's Checked flag, and the delete command passes the ticked rows' songs back to
 * the loader. Construction and every SongsChanged message rebuild the whole list, and
 * DuplicatesPlugin names this view model to the plugin host.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

using Avalonia.Collections;

using OBVERA.Core.Entities;
using OBVERA.Core.Messages;
using OBVERA.UserInterface;
using OBVERA.UserInterface.Styles;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace OBVERA.Plugins.Duplicates;

public partial class DuplicatesViewModel : ObservableRecipient, IRecipient<SongsChanged>
{
    public DuplicatesViewModel()
    {
        // Activating the recipient registers Receive for SongsChanged, so later song changes
        // trigger a reload.
        IsActive = true;
        // Both flags are read before LoadAsync starts, because the load and its filter depend on
        // them; with no config both stay false.
        IncludeDisabled = Globals.Cfg?.GetBool(Keys.listIgnoredFlag) ?? false;
        SortByRelease = Globals.Cfg?.GetBool(Keys.dupeSortByRelease) ?? false;
        StatusText = Loc.L("Status.DuplicatesAttention");
        Settings.LanguageChanged += OnLanguageChanged;
        // The load is not awaited; Loading is already true when the constructor returns, since
        // LoadAsync sets it before its first await.
        _ = LoadAsync();
    }

    // Rebuild the list whenever the songs change, rather than patching it.
    public void Receive(SongsChanged message) => _ = LoadAsync();

    [ObservableProperty]
    DataGridSearchMode searchMode = DataGridSearchMode.Contains;

    // Shares the setting used by the song list; off by default.
    [ObservableProperty]
    bool includeDisabled;

    [ObservableProperty]
    bool controlsEnabled = true;

    public IReadOnlyList<DataGridSearchMode> SearchModes { get; } = [
        DataGridSearchMode.Contains,
        DataGridSearchMode.StartsWith,
        DataGridSearchMode.Regex,
        DataGridSearchMode.Fuzzy,
    ];

    /// <summary>
    /// LoadAsync always replaces this collection instead of editing it, which is what refreshes the
    /// command's can-execute state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SelectAllButNewestCommand))]
    ObservableCollection<DuplicateGroup> duplicateCollection = [];

    [ObservableProperty]
    DataGridCollectionView? duplicateCollectionView;

    // Switching the ranking rule clears the ticks made under the old one.
    bool SortByRelease {
        get => field;
        set {
            // Assigning the current value returns early, so existing ticks survive.
            if (field == value)
                return;

            foreach (var flat in DuplicateCollection.SelectMany(g => g.FlatGroups))
                flat.Checked = false;

            field = value;
        }
    } = false;

    [ObservableProperty]
    string statusText = "";

    [ObservableProperty]
    string emptyText = "";

    [RelayCommand]
    async Task SelectAllButNewest()
    {
        // Confirmation is asked only when some row is already ticked, since the command overwrites
        // every Checked flag; with nothing ticked it goes ahead directly.
        if (DuplicateCollection.SelectMany(g => g.FlatGroups).Any(s => s.Checked))
            if (!await ConfirmAsync(
                    Loc.L("Dialog.KeepNewestTitle"),
                    Loc.L("Dialog.KeepNewestMessage"),
                    AppIcons.Question)) {
                return;
            }

        // The query is lazy and is enumerated again by each use below; each inner list holds the
        // first copy of every flat group. In version mode ranking compares dotted numbers, so
        // arrangement versions "12" and "3" keep 12. In release mode the set is rebuilt from the
        // loader's whole groups, Self included, one SelectAllButNewest call per group.
        var groups = DuplicateCollection.Select(g => g.FlatGroups.Select(f => f.Song).ToList());

        // By default, rank by arrangement version.
        var selected = DuplicateSelectionRules.SelectAllButNewest(
            groups, DuplicateSelectionRules.NewerByVersion(
                f => f.ArrangementVersion?.ToString(CultureInfo.InvariantCulture)));

        // Release mode: rank by file date, version breaking ties.
        if (SortByRelease)
            selected = messySongsLoader!.Cache.SongsWithSiblings
                .Select(s => s.Group)
                .Where(g => g.Self.IsPackedPsarcDLC == false)
                .SelectMany(g => DuplicateSelectionRules.SelectAllButNewest(
                    [[.. g.Songs.Append(g.Self)]],
                    DuplicateSelectionRules.NewerByDate))
                .ToHashSet(ReferenceEqualityComparer.Instance);

        // Recorded only now: while the prompt is open a rescan can swap in
        // fresh Song objects for the same folder. Pack rows never enter the set.
        skippedKeepers = [.. DuplicateSelectionRules.GroupsLeftEmpty(groups, selected)
            .Select(g => g.OrderByDescending(s => s.FileDate).First().SongKey)];

        // Every row is assigned, ticked or not, so ticks from an earlier run are replaced; lookup
        // is by reference, so a set member that no row shows changes nothing.
        foreach (var flat in DuplicateCollection.SelectMany(g => g.FlatGroups))
            flat.Checked = selected.Contains(flat.Song);
    }

    [RelayCommand]
    async Task Delete()
    {
        if (!await ConfirmAsync(
                Loc.L("Dialog.DeleteTitle"),
                Loc.L("Dialog.DeleteMessage"),
                AppIcons.Delete)) {
            return;
        }

        // The finally block resets both flags, so a failing delete still re-enables the controls.
        Loading = true;
        ControlsEnabled = false;

        try {
            // Only ticked rows are sent, and for each only its first copy, not every song in its
            // Songs list.
            await messySongsLoader!.DeleteSongsAsync(
                [.. DuplicateCollection.SelectMany(g => g.FlatGroups)
                    .Where(s => s.Checked)
                    .Select(s => s.Song)]);
        } finally {
            Loading = false;
            ControlsEnabled = true;
        }
    }

    /// <summary>
    /// Runs on Settings.LanguageChanged to re-read localized texts.
    /// </summary>
    void OnLanguageChanged() {
        EmptyText = Loc.L("Lbl.NoSongsFound");

        // A nonzero skipped-keeper count wins over the group count; with neither, StatusText keeps
        // its previous text.
        if (skippedKeepers?.Count is { } n and > 0)
            StatusText = Loc.L("Status.KeepNoteOutOf", n, duplicateCollection.Count);
        else if (duplicateCollection.Count > 0)
            StatusText = Loc.L("Status.DuplicatesGroups", duplicateCollection.Count);
    }

    async Task LoadAsync()
    {
        Loading = true;
        // Clearing skippedKeepers first drops keepers recorded against the previous list.
        skippedKeepers = [];

        try {
            await messySongsLoader!.LoadAsync(IncludeDisabled);

            // A group qualifies when it has siblings, is not packed PSARC DLC, has an arrangement
            // version in version mode, and some sibling shares its name, has it as album, or
            // shares its mix group; release mode also admits pack and PS3 comp-pack siblings. Its
            // songs plus Self are bucketed by SiblingsHash and only buckets of two or more become
            // rows, newest date first. For example hashes A, A, B, C give one row of two files; if
            // no hash repeats, the group is dropped.
            DuplicateCollection = new ObservableCollection<DuplicateGroup>(
                messySongsLoader.Cache.SongsWithSiblings
                    .Where(s => s.Group.Songs.Count > 0)
                    .Select(s => s.Group)
                    .Where(g => g.Self.IsPackedPsarcDLC == false)
                    .Where(g => SortByRelease
                        || g.Self.ArrangementVersion is not null)
                    .Where(g => g.Songs.Any(s => g.Name == s.Name
                                                 || g.Name == s.Album
                                                 || g.MixGroup == s.MixGroup)
                                || (SortByRelease
                                    && g.Songs.Any(s => s.IsPartOfPack
                                                        || (s.IsRsCompPack
                                                            && s.Mount == RsMount.Ps3))))
                    .Select(g => new DuplicateGroup(new ObservableCollection<DuplicateFlatGroup>
                        ((from song in g.Songs.Append(g.Self)
                          group song by song.SiblingsHash into byHash
                          let files = byHash.ToList()
                          where files.Count > 1
                          select new DuplicateFlatGroup(files))
                             .OrderByDescending(f => f.Song.FileDate)
                             .ThenByDescending(f => f.Song.ArrangementVersion
                                 ?? f.Song.Version.GetValueOrDefault()))))
                    .Where(d => d.FlatGroups.Count > 0));

            // Grid grouping uses DuplicateGroup.Name, the first row's song name, so groups with
            // equal names share one header.
            DuplicateCollectionView = new DataGridCollectionView(DuplicateCollection);
            DuplicateCollectionView.GroupDescriptions.Add(
                new DataGridPathGroupDescription(nameof(DuplicateGroup.Name)));

            // Release mode: undated groups first, then newest first.
            // Otherwise: highest arrangement version first, unversioned last.
            DuplicateCollectionView.SortDescriptions.Add(SortByRelease
                ? DataGridSortDescription.FromComparer(
                    Comparer<DuplicateGroup>.Create(
                        (a, b) => (a.Self.FileDate == DateTime.MinValue,
                                   b.Self.FileDate == DateTime.MinValue) switch {
                            (true, false) => -1,
                            (false, true) => 1,
                            _             => b.Self.FileDate.CompareTo(a.Self.FileDate),
                        }))
                : DataGridSortDescription.FromComparer(
                    Comparer<DuplicateGroup>.Create(
                        (a, b) => (a.Self.ArrangementVersion.HasValue == false,
                                   b.Self.ArrangementVersion.HasValue == false) switch {
                            (true, false) =>  1,
                            (false, true) => -1,
                            _ => b.Self.ArrangementVersion!.Value
                                .CompareTo(a.Self.ArrangementVersion!.Value),
                        })));
        } finally {
            // Cleared even when the loader throws.
            Loading = false;
        }
    }
}

/// <summary>
/// One grid row for a set of identical copies; its display properties all read the first copy, and
/// Checked marks it for deletion.
/// </summary>
public class DuplicateFlatGroup : INotifyPropertyChanged
{
    public DuplicateFlatGroup(IReadOnlyList<Song> files) => Songs = files;

    // Every copy sharing the same sibling hash.
    public IReadOnlyList<Song> Songs { get; }

    public Song Song => Songs[0];

    public string Album => Song.Album ?? "";
    /// <summary>
    /// A rating of 1 shows "R"; any other value, including null, shows "M".
    /// </summary>
    public string? MasteredRating => Song.MasteredRating == 1 ? "R" : "M";
    public string ToolkitVersion => Song.ToolkitVersion ?? "";
    public string ArrangementVersion => Song.ArrangementVersion?.ToString(CultureInfo.InvariantCulture) ?? "";
    public string Artist => Song.Artist ?? "";

    public ScpIcon? ScpIcon => Song.SourceIcon;

    bool enabled = false;
    public bool Enabled {
        get => enabled;
        set => SetProperty(ref enabled, value);
    }

    bool isChecked;
    public bool Checked {
        get => isChecked;
        set => SetProperty(ref isChecked, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// PropertyChanged is raised only on an actual change, so re-assigning the same Checked value
    /// notifies nothing; the result reports whether it changed.
    /// </summary>
    bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null) {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }
}

/// <summary>
/// Self and Name read the first flat group, so they need at least one; LoadAsync keeps only groups
/// that have one.
/// </summary>
public class DuplicateGroup(ObservableCollection<DuplicateFlatGroup> flatGroups) : ObservableObject
{
    public ObservableCollection<DuplicateFlatGroup> FlatGroups { get; } = flatGroups;

    public Song Self => FlatGroups.First().Song;

    public string Name => flatGroups.First().Song.Name;
}

/// <summary>
/// Metadata the host reads to show the page; ViewModelType points at DuplicatesViewModel.
/// </summary>
public class DuplicatesPlugin : IPlugin
{
    public string Label => "Duplicates";
    public string IconKey => "PairRegular";
    public Type ViewModelType => typeof(DuplicatesViewModel);
    public int Order => 1;
    public string Description => "Find and remove duplicate songs";
}
