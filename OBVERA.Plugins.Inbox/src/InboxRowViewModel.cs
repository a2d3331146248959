using Avalonia.Media;
using Avalonia.Media.Immutable;
using OBVERA.LocalTools.Inbox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace OBVERA.Plugins.Inbox;

/// <summary>One Inbox row. Wraps a model item, has no persistence.</summary>
internal sealed partial class InboxRowViewModel : ObservableObject, IDisposable
{
    // The stage tiles: green = done, blue = in progress, grey = not yet,
    // yellow = waiting on you, red = failed.
    private static readonly IBrush DoneBg = Brush("#2638C172");
    private static readonly IBrush DoneFg = Brush("#FF38C172");
    private static readonly IBrush NowBg = Brush("#331E8BC3");
    private static readonly IBrush NowFg = Brush("#FF94C4F1");
    private static readonly IBrush WaitBg = Brush("#FF2D4053");
    private static readonly IBrush WaitFg = Brush("#FF7D92A8");
    private static readonly IBrush AskBg = Brush("#26F0C05A");
    private static readonly IBrush AskFg = Brush("#FFF0C05A");
    private static readonly IBrush BadBg = Brush("#26F08A8A");
    private static readonly IBrush BadFg = Brush("#FFF08A8A");
    private static readonly IBrush NormalBorder = Brush("#FF2B3D4D");
    private static readonly IBrush AskBorder = Brush("#FF6B5A2E");
    private static readonly IBrush BadBorder = Brush("#FF6B3A3A");

    // The note icon: a check for a result, an i for just a note, a ! when a
    // decision needs you, a cross when it failed. One cached Geometry each.
    private const string OkIcon = "M5 12l5 5 9-10";
    private const string WarnIcon = "M12 8v5M12 16h.01";
    private const string InfoIcon = "M12 11v6M12 7h.01";
    private const string FailIcon = "M6 6l12 12M18 6L6 18";
    private static readonly Dictionary<string, Geometry> Icons = new();

    private readonly InboxViewModel _owner;

    public InboxRowViewModel(InboxItem item, InboxViewModel owner)
    {
        Item = item;
        _owner = owner;
        // The item's event holds this row until Dispose unsubscribes. A row dropped without
        // disposing stays reachable from its item.
        Item.PropertyChanged += OnItemChanged;
    }

    /// <summary>The model item.</summary>
    public InboxItem Item { get; }

    // The row reads these plain names. The item tells us when they change.
    public string SongName => Item.SongName;
    public string FileName => Item.FileName;

    /// <summary>The stage tiles: Arrived, then Check, Repair and File.</summary>
    public IReadOnlyList<StagePill> Stages
    {
        get
        {
            var asking = Item.NeedsDecision;
            // Arrived is always green; every row shown has arrived.
            var tiles = new List<StagePill> { new("Arrived", DoneBg, DoneFg) };

            foreach (var (label, state) in new[]
            {
                ("Check", Item.CheckState),
                ("Repair", Item.RepairState),
                ("File", Item.FileState),
            })
            {
                // Only the first pending or running stage turns yellow. Clearing the flag leaves
                // later stages grey: with Check done and Repair and File pending, the tiles read
                // green, green, yellow, grey.
                if (asking && state is InboxStageState.Pending or InboxStageState.Running)
                {
                    // The plugins stop once a decision is needed. Show it as
                    // yellow rather than grey or blue.
                    tiles.Add(new StagePill(label, AskBg, AskFg));
                    asking = false;
                    continue;
                }

                tiles.Add(state switch
                {
                    InboxStageState.Done => new StagePill(label, DoneBg, DoneFg),
                    InboxStageState.Running => new StagePill(label, NowBg, NowFg),
                    InboxStageState.Failed => new StagePill(label, BadBg, BadFg),
                    _ => new StagePill(label, WaitBg, WaitFg),
                });
            }

            // A new list on every read. The view picks up changes only when Stages is raised.
            return tiles;
        }
    }

    // The plugin's line is the note. Until there is one, a row waits or ends.
    public string Note => !string.IsNullOrWhiteSpace(Item.Message)
        ? Item.Message!
        : (!Item.IsFinished ? "Waiting" : OutcomeText(Item.Outcome));

    // Used only when the plugin gave no line.
    private static string OutcomeText(InboxOutcome outcome) => outcome switch
    {
        InboxOutcome.Filed => "Filed to dlc",
        InboxOutcome.Replaced => "Replaced the old version. It was kept as .org",
        InboxOutcome.KeptBoth => "Filed next to the existing version",
        InboxOutcome.DroppedIdentical => "Same file as the one in your library. Removed the download copy",
        InboxOutcome.AlreadyInLibrary => "Your library already has this version. Moved to Duplicates",
        InboxOutcome.Skipped => "Skipped. Left in the downloads folder",
        InboxOutcome.Quarantined => "Couldn't read this file. Moved to Quarantine",
        InboxOutcome.Failed => "Failed",
        _ => "Done"
    };

    // A failed or quarantined row reads red.
    private bool IsBad => Item.CurrentStage == InboxStage.Failed || Item.Outcome is InboxOutcome.Quarantined or InboxOutcome.Failed;

    /// <summary>
    /// A pending decision outranks failure, and failure outranks finished. NoteColor and
    /// BorderColor keep the same order so the icon, colour and border agree.
    /// </summary>
    public Geometry NoteIcon => Icon(Item.NeedsDecision ? WarnIcon :
        IsBad ? FailIcon :
        Item.IsFinished ? OkIcon : InfoIcon);

    private static Geometry Icon(string path)
    {
        // The cache is static and shared by every row, and Dictionary is not thread-safe, so reads
        // and inserts share one lock. Each path string is parsed once.
        lock (Icons)
        {
            if (!Icons.TryGetValue(path, out var geometry))
            {
                Icons[path] = geometry = Geometry.Parse(path);
            }

            return geometry;
        }
    }

    public IBrush NoteColor => Item.NeedsDecision ? AskFg :
        IsBad ? BadFg :
        Item.IsFinished ? DoneFg :
        NowFg;

    // Yellow when a decision waits on you, red when it failed.
    public IBrush BorderColor => Item.NeedsDecision ? AskBorder :
        IsBad ? BadBorder :
        NormalBorder;

    public bool ShowDecision => Item.NeedsDecision;
    public bool ShowProgress => Item.RepairState == InboxStageState.Running;
    /// <summary>
    /// Clamped so out-of-range progress still draws a sane bar: 0.42 gives 42 and 1.3 gives 100.
    /// </summary>
    public double ProgressPercent => Math.Clamp(Item.RepairProgress, 0, 1) * 100;

    // Try processing it again. Only a failed row does, and a failure that
    // still needs your answer means the same thing it did, so it is left out.
    public bool ShowRetry => Item.CurrentStage == InboxStage.Failed && !Item.NeedsDecision;

    // Where the file is now, and where the download was.
    private string? Location => !string.IsNullOrEmpty(Item.FinalPath) ? Item.FinalPath
        : !string.IsNullOrEmpty(Item.SourcePath) ? Item.SourcePath
        : null;

    /// <summary>
    /// Location falls back to the download path, so a finished row with no final path still gets
    /// the button.
    /// </summary>
    public bool ShowOpenLocation => Item.IsFinished && Location != null;

    // Only a finished row whose file was filed, replaced or kept next to the
    // existing version offers it.
    public bool ShowInLibrary => Item.IsFinished && !string.IsNullOrEmpty(Item.FinalPath) &&
        Item.Outcome is InboxOutcome.Filed or InboxOutcome.Replaced or InboxOutcome.KeptBoth;

    // Putting the old version back is offered for a replace until the old
    // version has been recycled.
    public bool ShowUndo => Item.IsFinished && Item.Outcome == InboxOutcome.Replaced && !Item.OldVersionRecycled;

    // A failed row says so rather than offering to show the item.
    public string OpenLocationText => Item.CurrentStage == InboxStage.Failed ? "Open File Location" : "Show in Folder";

    /// <summary>
    /// Now is read each time this is read, so the text only advances when RefreshTime raises a
    /// change.
    /// </summary>
    public string TimeText => Ago(Item.ArrivedAt, DateTime.Now);

    internal static string Ago(DateTime when, DateTime now)
    {
        var span = now - when;
        // A negative span, an arrival stamped later than now, also reads "Now".
        if (span.TotalMinutes < 1) return "Now";
        // Minutes and hours are truncated: 59.9 minutes reads "59 min ago", 90 minutes reads "1 hr
        // ago".
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} hr ago";
        // From 24 hours on, the arrival date is shown in the current culture's month name and day.
        return when.ToString("MMM d");
    }

    [RelayCommand]
    private Task Skip() => _owner.ResolveAsync(this, InboxDecision.Skip);

    [RelayCommand]
    private Task KeepBoth() => _owner.ResolveAsync(this, InboxDecision.KeepBoth);

    [RelayCommand]
    private Task Replace() => _owner.ResolveAsync(this, InboxDecision.ReplaceArchiveOld);

    // The failed row's way forward: process it again.
    [RelayCommand]
    private void Retry() => _owner.RetryRow(this);

    // Opens the folder holding the file the row dealt with: the final folder
    // for a filed song, the download folder otherwise.
    [RelayCommand]
    private Task OpenLocation()
    {
        // GetDirectoryName gives null or empty for a root or bare name. Then nothing is opened.
        var folder = Location is null ? null : Path.GetDirectoryName(Location);
        return string.IsNullOrEmpty(folder) ? Task.CompletedTask : _owner.OpenFolderAsync(folder);
    }

    // Shows this row in Song Manager.
    [RelayCommand]
    private void ShowInSongManager() => _owner.ShowInSongManager(this);

    // Puts the old version back.
    [RelayCommand]
    private Task UndoReplace() => _owner.UndoReplaceAsync(this);

    /// <summary>Refresh the time text.</summary>
    public void RefreshTime() => OnPropertyChanged(nameof(TimeText));

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(InboxItem.SongName):
                OnPropertyChanged(nameof(SongName));
                break;
            case nameof(InboxItem.FileName):
                OnPropertyChanged(nameof(FileName));
                break;
            case nameof(InboxItem.RepairProgress):
                OnPropertyChanged(nameof(ProgressPercent));
                // Returning here skips the full refresh and the owner call below. The other cases
                // break and fall through, and any other property name refreshes everything.
                return; // no badge or tile cares, and this fires often
        }

        OnPropertyChanged(nameof(Stages));
        OnPropertyChanged(nameof(Note));
        OnPropertyChanged(nameof(NoteIcon));
        OnPropertyChanged(nameof(NoteColor));
        OnPropertyChanged(nameof(BorderColor));
        OnPropertyChanged(nameof(ShowDecision));
        OnPropertyChanged(nameof(ShowProgress));
        OnPropertyChanged(nameof(ShowRetry));
        OnPropertyChanged(nameof(ShowOpenLocation));
        OnPropertyChanged(nameof(ShowInLibrary));
        OnPropertyChanged(nameof(ShowUndo));
        OnPropertyChanged(nameof(OpenLocationText));

        // The owner hears of the change after the row has raised its own properties.
        _owner.RowChanged();
    }

    public void Dispose() => Item.PropertyChanged -= OnItemChanged;

    // An immutable brush of one colour, which can be shared freely.
    private static IBrush Brush(string hex) => new ImmutableSolidColorBrush(Color.Parse(hex));
}
