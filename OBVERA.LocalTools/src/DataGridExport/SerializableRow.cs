/*
 * Copies a dictionary's entries into a list of key/value pairs, following the dictionary's
 * enumeration order.
 */
namespace OBVERA.LocalTools.DataGridExport;

public class SerializableRow : List<KeyValuePair<string, object>>
{
    public SerializableRow(Dictionary<string, object> dict) : base(dict) { }
}
