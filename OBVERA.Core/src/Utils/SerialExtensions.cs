/*
 * Extension methods that deserialize XML from a stream into a requested type, reading through a
 * reader that forbids DTDs and resolves no external resources.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace OBVERA.Core.Utils;

public static class SerialExtensions
{
    public static T DeserializeXml<T>(this Stream stream)
    {
        XmlSerializer serializer = new(typeof(T));
        using XmlReader reader = SafeReader(stream);
        return (T)serializer.Deserialize(reader)!;
    }

    /// <summary>
    /// The extra types let the serializer read types that T does not declare.
    /// </summary>
    public static T DeserializeXml<T>(this Stream stream, Type[] types)
    {
        XmlSerializer serializer = new(typeof(T), types);
        using XmlReader reader = SafeReader(stream);
        return (T)serializer.Deserialize(reader)!;
    }

    private static XmlReader SafeReader(Stream stream) => XmlReader.Create(stream, new XmlReaderSettings
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null
    });
}
