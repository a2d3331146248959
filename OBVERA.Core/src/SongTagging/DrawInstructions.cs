using System.Xml.Serialization;

namespace OBVERA.Core.SongTagging;

/// <summary>
/// A theme's drawing: its &lt;Instructions&gt; list of &lt;Draw&gt; steps, drawn in order.
/// </summary>
public class DrawInstructions
{
    [XmlArray("Instructions")]
    [XmlArrayItem("Draw")]
    public List<DrawInstruction> Instructions { get; set; } = [];
}
