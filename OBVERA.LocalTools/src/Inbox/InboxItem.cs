using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.LocalTools.Inbox;

/// <summary>One downloaded file in the inbox and where it got to. Every setter raises change notification.</summary>
public sealed class InboxItem : ObservableObject
{
    public string FileName { get => field; set => SetProperty(ref field, value); } = string.Empty;
    /// <summary>"Artist - Title" once the file is read; the file name until then.</summary>
    public string SongName { get => field; set => SetProperty(ref field, value); } = string.Empty;
    /// <summary>Where the download was found.</summary>
    public string SourcePath { get => field; set => SetProperty(ref field, value); } = string.Empty;
    public DateTime ArrivedAt { get; } = DateTime.Now;

    public InboxStage CurrentStage
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value))
                OnPropertyChanged(nameof(IsFinished));
        }
    }

    public InboxStageState CheckState { get => field; set => SetProperty(ref field, value); }
    public InboxStageState RepairState { get => field; set => SetProperty(ref field, value); }
    public InboxStageState FileState { get => field; set => SetProperty(ref field, value); }
    /// <summary>0 to 1.</summary>
    public double RepairProgress { get => field; set => SetProperty(ref field, value); }
    public bool NeedsDecision { get => field; set => SetProperty(ref field, value); }
    /// <summary>The library file the download clashes with, or replaced.</summary>
    public string? ConflictPath { get => field; set => SetProperty(ref field, value); }
    /// <summary>Where a replaced older version was archived.</summary>
    public string? ArchivedPath { get => field; set => SetProperty(ref field, value); }
    public bool OldVersionRecycled { get => field; set => SetProperty(ref field, value); }
    public InboxOutcome Outcome { get => field; set => SetProperty(ref field, value); }
    /// <summary>Where the file ended up.</summary>
    public string? FinalPath { get => field; set => SetProperty(ref field, value); }
    public string? Message { get => field; set => SetProperty(ref field, value); }

    public bool IsFinished => CurrentStage is InboxStage.Done or InboxStage.Failed;
}
