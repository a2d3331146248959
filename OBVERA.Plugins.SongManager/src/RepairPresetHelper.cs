using OBVERA.Core.Entities;

namespace OBVERA.Plugins.SongManager;

/// <summary>Named repair option sets; names compare ignoring case.</summary>
internal static class RepairPresetHelper
{
    public static RepairPreset? Find(IEnumerable<RepairPreset> presets, string name) =>
        presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Copies the preset's values onto <paramref name="options"/>; false when there is no such preset.</summary>
    public static bool Apply(IEnumerable<RepairPreset> presets, string name, RepairOptions options)
    {
        if (Find(presets, name) is not { } preset) return false;
        foreach (var property in typeof(RepairOptions).GetProperties().Where(p => p.CanRead && p.CanWrite))
            property.SetValue(options, property.GetValue(preset.Options));
        return true;
    }

    /// <summary>Stores a copy of <paramref name="options"/>, replacing a preset of that name.</summary>
    public static void Save(List<RepairPreset> presets, string name, RepairOptions options)
    {
        var preset = Find(presets, name);
        if (preset is null)
        {
            preset = new RepairPreset { Name = name };
            presets.Add(preset);
        }
        preset.Options = options.Clone();
    }

    public static bool Delete(List<RepairPreset> presets, string name) =>
        Find(presets, name) is { } preset && presets.Remove(preset);
}
