/*
 * Applies, saves and deletes named repair presets kept in _appSettings.RepairPresets, leaving the
 * list work to RepairPresetHelper. Each command stops early on a blank name, a declined
 * confirmation or a helper call that reports nothing done, so settings are written to file only
 * after a change went through.
 */
using System.Linq;
using System.Threading.Tasks;
using OBVERA.Core.Entities;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// Repair presets: apply, save and delete named sets of repair options.
/// </summary>
internal partial class SongManagerViewModel
{
    /// <summary>
    /// A new array is built on each read, so raising PropertyChanged for this property makes
    /// bindings pick up the current names in RepairPresets order.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> RepairPresetNames => [.. _appSettings.RepairPresets.Select(p => p.Name)];

    [RelayCommand]
    private void ApplyRepairPreset(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        if (!RepairPresetHelper.Apply(_appSettings.RepairPresets, name, _appSettings.RepairOptions)) return;
        OnPropertyChanged(nameof(RepairScrollSpeed));
        _appSettings.SaveSettingsToFile(string.Empty, false);
        _logger.Log(LogLevel.Information, "Repair preset \"" + name + "\" loaded.");
    }

    [RelayCommand]
    private async Task SaveRepairPreset()
    {
        string? typed = await _dialogService.ShowTextInputDialog("Save the ticked repairs as a preset named", string.Empty);
        // A dismissed dialog (null) and a name of only spaces both end up empty and save nothing.
        string name = typed?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(name)) return;

        var existing = RepairPresetHelper.Find(_appSettings.RepairPresets, name);
        // Declining the replace prompt leaves the presets and the settings file untouched.
        if (existing != null && !await _dialogService.ShowYesNoDialogAsync("Replace the preset \"" + existing.Name + "\"?"))
            return;

        RepairPresetHelper.Save(_appSettings.RepairPresets, name, _appSettings.RepairOptions);
        OnPropertyChanged(nameof(RepairPresetNames));
        _appSettings.SaveSettingsToFile(string.Empty, false);
    }

    [RelayCommand]
    private async Task DeleteRepairPreset(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        if (!await _dialogService.ShowYesNoDialogAsync("Delete the preset \"" + name + "\"?")) return;
        // When the helper reports nothing was deleted, the names are not re-announced and nothing
        // is saved.
        if (!RepairPresetHelper.Delete(_appSettings.RepairPresets, name)) return;
        OnPropertyChanged(nameof(RepairPresetNames));
        _appSettings.SaveSettingsToFile(string.Empty, false);
    }
}
