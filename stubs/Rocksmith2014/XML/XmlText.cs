// Stand-in for the Rocksmith2014.XML library: helpers for reading and writing the arrangement XML.
// Times are kept in milliseconds and written as seconds with three decimals.
using System.Globalization;
using System.Xml.Linq;

namespace Rocksmith2014.XML;

internal static class XmlText
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Sec(int ms) => (ms / 1000.0).ToString("0.000", Inv);

    public static int Ms(string? seconds) =>
        double.TryParse(seconds, NumberStyles.Float, Inv, out var s) ? (int)Math.Round(s * 1000) : 0;

    public static int Ms(XElement e, string name) => Ms(e.Attribute(name)?.Value);

    public static double Num(string? value, double dflt = 0) =>
        double.TryParse(value, NumberStyles.Float, Inv, out var v) ? v : dflt;

    public static double Num(XElement e, string name, double dflt = 0) => Num(e.Attribute(name)?.Value, dflt);

    public static int Int(XElement e, string name, int dflt = 0) => (int)Num(e, name, dflt);

    public static string Str(XElement e, string name) => e.Attribute(name)?.Value ?? "";

    public static string Format(object value) => value switch
    {
        bool b => b ? "1" : "0",
        float f => f.ToString("0.###", Inv),
        double d => d.ToString("0.###", Inv),
        IFormattable x => x.ToString(null, Inv),
        _ => value.ToString() ?? ""
    };

    /// <summary>Sets an attribute; an abridged write leaves out values equal to their default.</summary>
    public static XElement Set(this XElement e, string name, object value, bool abridged = false, object? dflt = null)
    {
        if (!abridged || !Equals(value, dflt)) e.SetAttributeValue(name, Format(value));
        return e;
    }

    /// <summary>A container element with a count attribute, as the game's XML has.</summary>
    public static XElement List<T>(string name, IEnumerable<T> items, Func<T, XElement> item)
    {
        var children = items.Select(item).ToList();
        return new XElement(name, new XAttribute("count", children.Count), children);
    }

    public static IEnumerable<XElement> Items(XElement? parent, string container, string item) =>
        parent?.Element(container)?.Elements(item) ?? [];

    public static string Text(XElement root, string name) => root.Element(name)?.Value ?? "";
}
