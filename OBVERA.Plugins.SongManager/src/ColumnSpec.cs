namespace OBVERA.Plugins.SongManager;

/// <summary>One grid column: its header, the bound property and its width.</summary>
internal sealed record ColumnSpec(string Header, string PropertyName, double Width);
