namespace OBVERA.LocalTools;

/// <summary>Result of building a repaired package to a new path (<see cref="BuildBasedRepair.RepairAsync"/>).</summary>
public sealed class BuildRepairResult
{
    /// <summary>The package that was written; null when the build failed.</summary>
    public string? OutputPath { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<RepairStepResult> Steps { get; } = new();

    /// <summary>Records a step the build applied.</summary>
    public void AddStep(string name, string detail) =>
        Steps.Add(new RepairStepResult(name, RepairStepStatus.Applied, detail));
}
