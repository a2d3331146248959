// Stand-in for Rocksmith2014.DLCProject: the xblock file of a package (an XML list of the game
// entities, one per arrangement), read, written and made.
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Rocksmith2014.DLCProject;

public static class XBlock
{
    /// <summary>An entity: its id and the rest of its XML element, which is written back as read.</summary>
    public sealed class Entity
    {
        internal Entity(XElement element) => Element = element;

        internal XElement Element { get; }

        public string Id
        {
            get => (string)Element.Attribute("id");
            set => Element.SetAttributeValue("id", value);
        }
    }

    /// <summary>The document: its entities and the rest of its root element.</summary>
    public sealed class Game
    {
        internal Game(XElement root, Entity[] entitySet)
        {
            Root = root;
            EntitySet = entitySet;
        }

        internal XElement Root { get; }

        public Entity[] EntitySet { get; set; }
    }

    /// <summary>Reads an xblock document from the stream's position.</summary>
    public static Game deserialize(Stream stream)
    {
        var root = XDocument.Load(stream).Root ?? throw new InvalidDataException("The xblock has no root element.");
        var set = root.Element("entitySet");
        var entities = set?.Elements("entity").Select(e => new Entity(new XElement(e))).ToArray() ?? [];
        return new Game(root, entities);
    }

    /// <summary>Writes the document with its current entity set at the stream's position.</summary>
    public static void serialize(Stream stream, Game game)
    {
        var root = new XElement(game.Root);
        root.Elements("entitySet").Remove();
        root.AddFirst(new XElement("entitySet", game.EntitySet.Select(e => new XElement(e.Element))));
        var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false), CloseOutput = false };
        using var writer = XmlWriter.Create(stream, settings);
        new XDocument(root).Save(writer);
    }

    /// <summary>Makes an entity with the given id, model name, name and property values.</summary>
    internal static Entity createEntity(string id, string modelName, string name, IEnumerable<(string Name, string Value)> properties) =>
        new(new XElement("entity",
            new XAttribute("id", id), new XAttribute("modelName", modelName), new XAttribute("name", name),
            new XAttribute("iterations", 0),
            new XElement("properties", properties.Select(p =>
                new XElement("property", new XAttribute("name", p.Name), new XElement("set", new XAttribute("value", p.Value)))))));

    /// <summary>Makes a document of the given entities.</summary>
    internal static Game createGame(Entity[] entities) => new(new XElement("game"), entities);
}
