namespace OBVERA.Core.Entities;

/// <summary>The Song Manager's tag and folder filter choices, kept in AppSettings.</summary>
public class SongManagerFilters
{
    public List<string> FilterTags { get; set; } = [];
    public bool ScanSubfolders { get; set; }
    public List<string> FilterAdditionalPaths { get; set; } = [];
}
