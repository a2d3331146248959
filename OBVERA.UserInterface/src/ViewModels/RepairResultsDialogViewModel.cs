using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using OBVERA.LocalTools;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>One post-repair step, for a colored applied/skipped/failed chip.</summary>
public sealed class RepairStepChip
{
    /// <summary>
    /// Exactly one of the three flags is set for any of the three statuses, so the chip's colour
    /// bindings never conflict.
    /// </summary>
    public RepairStepChip(string name, RepairStepStatus status)
    {
        Name = name;
        IsApplied = status == RepairStepStatus.Applied;
        IsSkipped = status == RepairStepStatus.Skipped;
        IsFailed = status == RepairStepStatus.Failed;
    }

    public string Name { get; }
    public bool IsApplied { get; }
    public bool IsSkipped { get; }
    public bool IsFailed { get; }
}

/// <summary>One per-song repair outcome for the results dialog.</summary>
public sealed class RepairResultRow
{
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public string? Error { get; init; }
    public bool Succeeded { get; init; }
    public bool Skipped { get; init; }
    public bool Failed { get; init; }

    public bool HasError => Error != null;

    public List<RepairStepChip> Chips { get; init; } = [];
}

/// <summary>Backs a dialog summarizing a song repair batch (successes and failures).</summary>
public partial class RepairResultsDialogViewModel : ViewModelBase
{
    public ObservableCollection<RepairResultRow> Rows { get; } = [];

    [ObservableProperty] private int _processed;
    [ObservableProperty] private int _succeeded;
    [ObservableProperty] private int _skipped;
    [ObservableProperty] private int _failed;

    [ObservableProperty] private string _headline = "Repair complete";
    [ObservableProperty] private string _subHeadline = string.Empty;
    [ObservableProperty] private bool _allGood;

    public System.Action? OnClose { get; set; }

    [RelayCommand]
    private void Close() => OnClose?.Invoke();

    public void Initialize(IReadOnlyList<SongRepairResult> results)
    {
        // Counts come straight from the results, so a song can add to Processed without adding to
        // any other count. With 5 results, 3 successes and 1 skip, the line reads "3 of 5 song(s)
        // repaired, 1 not repaired".
        Processed = results.Count;
        Succeeded = results.Count(r => r.Success);
        Skipped = results.Count(r => r.Skipped);
        Failed = results.Count(r => r.Failed);
        AllGood = Failed == 0;
        Headline = Failed == 0 ? "Repair complete" : "Repair finished with problems";
        SubHeadline = Failed == 0
            ? $"{Succeeded} of {Processed} song(s) repaired" +
              (Skipped > 0 ? $", {Skipped} not repaired (reasons below)" : "")
            : $"{Failed} song(s) failed - their originals are untouched or backed up";

        // Clearing first lets Initialize be called again without duplicating rows.
        Rows.Clear();
        // Problems first, then repaired, then untouched.
        foreach (SongRepairResult r in results.OrderBy(r => r.Failed ? 0 : r.Skipped ? 2 : 1))
        {
            // A skipped song with no steps and no error has nothing to report - it leaves no row.
            if (r.Skipped && r.Steps.Count == 0 && r.Error == null) continue;

            // Without a parsed song the title falls back to the file name, so title and subtitle
            // can match.
            Rows.Add(new RepairResultRow
            {
                Title = r.Song != null ? $"{r.Song.ArtistName.Value} - {r.Song.Title.Value}" : Path.GetFileName(r.FilePath),
                Subtitle = Path.GetFileName(r.FilePath),
                Error = r.Error,
                Succeeded = r.Success,
                Skipped = r.Skipped,
                Failed = r.Failed,
                Chips = r.Steps.Select(s => new RepairStepChip(
                    ChipText(s, !string.IsNullOrEmpty(r.Error)), s.Status)).ToList()
            });
        }
    }

    /// <summary>
    /// A chip shows its step name, with the detail appended when a step has something to say.
    /// An applied step is shown bare. A failed step shows its message only when the song row
    /// does not already show an error. The "Pre-check" step is phrased from its detail alone.
    /// </summary>
    internal static string ChipText(RepairStepResult step, bool rowShowsError = false)
    {
        // Pre-check is matched by its exact name and never shows "Pre-check" itself, whatever its
        // status.
        if (step.StepName == "Pre-check")
        {
            return string.IsNullOrEmpty(step.Detail) ? "Not repaired" : $"Not repaired: {step.Detail}";
        }

        // An empty detail always gives the bare name, even for a failed step.
        if (step.Status == RepairStepStatus.Applied || string.IsNullOrEmpty(step.Detail))
            return step.StepName;

        // The row already shows the error text, so repeating it on the chip would duplicate it.
        if (step.Status == RepairStepStatus.Failed && rowShowsError)
            return step.StepName;

        return $"{step.StepName}: {step.Detail}";
    }
}
