namespace OBVERA.Core.Entities;

/// <summary>
/// Per-plugin settings the host persists on the plugin's behalf.
/// </summary>
public class PluginState
{
    /// <summary>
    /// The plugin's slot in the host menu ordering. 0 means "never claimed".
    /// </summary>
    public int DisplayOrder { get; set; }

    /// <summary>
    /// The menu row title.
    /// </summary>
    public string Label { get; set; } = "";

    /// <summary>
    /// Whether the plugin participates at all. Defaults on.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
