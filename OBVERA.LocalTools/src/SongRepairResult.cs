namespace OBVERA.LocalTools;

/// <summary>How a repair step ended.</summary>
public enum RepairStepStatus { Applied, Skipped, Failed }

/// <summary>Outcome of a single repair step.</summary>
public record RepairStepResult(string StepName, RepairStepStatus Status, string Detail = "");

/// <summary>Result of repairing a single song — one outcome plus a step-by-step record of what ran.</summary>
public class SongRepairResult
{
    public OBVERA.Core.Entities.Song Song { get; init; } = null!;
    public string FilePath { get; init; } = string.Empty;
    /// <summary>
    /// Success, Skipped and Failed are separate flags, and nothing in this class keeps more than
    /// one of them from being set.
    /// </summary>
    public bool Success { get; set; }
    public bool Skipped { get; set; }
    public bool Failed { get; set; }
    public string? Error { get; set; }
    public List<RepairStepResult> Steps { get; } = new();
    public void AddStep(string name, RepairStepStatus status, string detail = "") =>
        Steps.Add(new RepairStepResult(name, status, detail));
    /// <summary>
    /// These counts are recomputed from Steps on every read, so adding a step changes them at once.
    /// </summary>
    public int AppliedCount => Steps.Count(s => s.Status == RepairStepStatus.Applied);
    public int SkippedStepCount => Steps.Count(s => s.Status == RepairStepStatus.Skipped);
    public int FailedStepCount => Steps.Count(s => s.Status == RepairStepStatus.Failed);
}
