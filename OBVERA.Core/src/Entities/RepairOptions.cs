using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Core.Entities;

/// <summary>
/// Which repairs a repair run applies, with their values; every setter raises change
/// notification so ticked boxes follow a preset or a restored settings file.
/// </summary>
public class RepairOptions : ObservableObject
{
    public bool AddDynamicDifficulty { get => field; set => SetProperty(ref field, value); }
    /// <summary>With AddDynamicDifficulty, replaces difficulty levels a song already has.</summary>
    public bool OverwriteDynamicDifficulty { get => field; set => SetProperty(ref field, value); }
    public bool FixAppId { get => field; set => SetProperty(ref field, value); }
    public bool PreserveStats { get => field; set => SetProperty(ref field, value); }
    public bool UseImportBuildEngine { get => field; set => SetProperty(ref field, value); }
    public bool AdjustScrollSpeed { get => field; set => SetProperty(ref field, value); }
    public bool FixArrangements { get => field; set => SetProperty(ref field, value); }
    public bool FixVolume { get => field; set => SetProperty(ref field, value); }
    public bool RepairMaxFive { get => field; set => SetProperty(ref field, value); }
    public bool FixBassTuning { get => field; set => SetProperty(ref field, value); }
    public bool FixErBassFlags { get => field; set => SetProperty(ref field, value); }
    public bool UsingOrgFiles { get => field; set => SetProperty(ref field, value); }
    public bool SkipRemastered { get => field; set => SetProperty(ref field, value); }
    public bool RemoveBass { get => field; set => SetProperty(ref field, value); }
    public bool RemoveBonus { get => field; set => SetProperty(ref field, value); }
    public bool RemoveGuitar { get => field; set => SetProperty(ref field, value); }
    public bool RemoveNoDynamicDifficultyArrangements { get => field; set => SetProperty(ref field, value); }

    /// <summary>The scroll speed written when AdjustScrollSpeed is ticked; the game's default is 1.3.</summary>
    public decimal ScrollSpeed { get => field; set => SetProperty(ref field, value); } = 1.3m;

    /// <summary>Phrase similarity (percent) the dynamic difficulty generator treats as a repeat.</summary>
    public int PhraseSearchThreshold { get => field; set => SetProperty(ref field, value); } = 85;

    /// <summary>
    /// A separate copy with the same values and no listeners, so a run can't be changed under it
    /// by edits to the original.
    /// </summary>
    public RepairOptions Clone() => new()
    {
        AddDynamicDifficulty = AddDynamicDifficulty,
        OverwriteDynamicDifficulty = OverwriteDynamicDifficulty,
        FixAppId = FixAppId,
        PreserveStats = PreserveStats,
        UseImportBuildEngine = UseImportBuildEngine,
        AdjustScrollSpeed = AdjustScrollSpeed,
        FixArrangements = FixArrangements,
        FixVolume = FixVolume,
        RepairMaxFive = RepairMaxFive,
        FixBassTuning = FixBassTuning,
        FixErBassFlags = FixErBassFlags,
        UsingOrgFiles = UsingOrgFiles,
        SkipRemastered = SkipRemastered,
        RemoveBass = RemoveBass,
        RemoveBonus = RemoveBonus,
        RemoveGuitar = RemoveGuitar,
        RemoveNoDynamicDifficultyArrangements = RemoveNoDynamicDifficultyArrangements,
        ScrollSpeed = ScrollSpeed,
        PhraseSearchThreshold = PhraseSearchThreshold,
    };
}
