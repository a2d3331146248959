using OBVERA.Core.Entities;

namespace OBVERA.LocalTools.Inbox;

/// <summary>How an inbox repair went; Summary names the steps applied.</summary>
public sealed record InboxRepairResult(bool Success, string? Error, string? Summary);

/// <summary>Repairs a download in place before it is filed.</summary>
public interface IInboxRepairer
{
    Task<InboxRepairResult> RepairAsync(string path, Song song, RepairOptions options, IProgress<double> progress, CancellationToken ct);
}

/// <summary>
/// The library's own repair path: the import/build engine where it can take the options, the
/// in-place remaster otherwise or when the engine gives up.
/// </summary>
public sealed class InboxRepairer(BuildBasedRepair buildBasedRepair, RepairTools repairTools) : IInboxRepairer
{
    public async Task<InboxRepairResult> RepairAsync(string path, Song song, RepairOptions options, IProgress<double> progress, CancellationToken ct)
    {
        progress.Report(0);
        SongRepairResult? result = null;
        if (options.UseImportBuildEngine && BuildBasedRepair.CanHandle(options))
            result = await buildBasedRepair.RepairInPlaceAsync(path, song, options, ct);
        result ??= await repairTools.RemasterSong(path, song, options, ct);
        progress.Report(1);

        if (!result.Success)
            return new InboxRepairResult(false,
                result.Error ?? result.Steps.LastOrDefault(s => s.Status != RepairStepStatus.Applied)?.Detail ?? "Not repaired",
                null);

        var applied = result.Steps
            .Where(s => s.Status == RepairStepStatus.Applied)
            .Select(s => s.StepName)
            .Distinct();
        return new InboxRepairResult(true, null, string.Join(", ", applied));
    }
}
