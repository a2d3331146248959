namespace OBVERA.Core.Interfaces;

/// <summary>
/// Object that can be exportable
/// </summary>
public interface IExportableData
{
    // Marking checkbox
    bool Selected { get; set; }
}
