/*
 * Holds the inbox options as observable properties. Each setter goes through
 * ObservableObject.SetProperty, which stores the value and raises PropertyChanged when it changes,
 * so bound views stay current.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Core.Entities;

public class InboxSettings : ObservableObject
{
    private bool _enabled = true;
    private bool _repairOnArrival = true;
    private bool _volumeFixToolkitOnly = true;
    /// <summary>
    /// Each instance gets its own preset object, because DefaultRepairPreset builds a new one on
    /// every call.
    /// </summary>
    private RepairOptions _repairPreset = DefaultRepairPreset();
    private InboxOlderVersionRule _olderVersionRule;
    private string _subfolderTemplate = "{artist}";
    private bool _quarantineUnreadable = true;

    public bool Enabled { get => _enabled; set => SetProperty(ref _enabled, value); }
    public bool RepairOnArrival { get => _repairOnArrival; set => SetProperty(ref _repairOnArrival, value); }
    public bool VolumeFixToolkitOnly { get => _volumeFixToolkitOnly; set => SetProperty(ref _volumeFixToolkitOnly, value); }
    /// <summary>
    /// A null preset is replaced by a new default preset, and a null template by an empty string,
    /// so neither property reads back null.
    /// </summary>
    public RepairOptions RepairPreset { get => _repairPreset; set => SetProperty(ref _repairPreset, value ?? DefaultRepairPreset()); }
    public InboxOlderVersionRule OlderVersionRule { get => _olderVersionRule; set => SetProperty(ref _olderVersionRule, value); }
    public string SubfolderTemplate { get => _subfolderTemplate; set => SetProperty(ref _subfolderTemplate, value ?? string.Empty); }
    public bool QuarantineUnreadable { get => _quarantineUnreadable; set => SetProperty(ref _quarantineUnreadable, value); }

    /// <summary>The inbox default repair preset.</summary>
    public static RepairOptions DefaultRepairPreset() => new()
    {
        AddDynamicDifficulty = true,
        FixAppId = true,
        PreserveStats = true,
        UseImportBuildEngine = true
    };
}
