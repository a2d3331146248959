namespace OBVERA.Core.Entities;

/// <summary>A named set of repair options the user saved.</summary>
public class RepairPreset
{
    public string Name { get; set; } = string.Empty;
    public RepairOptions Options { get; set; } = new();
}
