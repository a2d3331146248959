// Stand-in for Rocksmith2014.DLCProject: the aggregate graph of a package (a list, one statement a
// line, of every file in the package: "<urn:uuid:ID> <http://emergent.net/aweb/1.0/PREDICATE> "VALUE".").
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Collections;

namespace Rocksmith2014.DLCProject;

public static partial class AggregateGraph
{
    private const string Namespace = "http://emergent.net/aweb/1.0/";

    /// <summary>One file of the package: its uuid, name (file name without extension) and the other
    /// statements about it (canonical path, relative path, tags, ...) as predicate and value, in order.</summary>
    public sealed class GraphItem
    {
        public GraphItem(string uuid, string name, FSharpList<Tuple<string, string>> statements)
        {
            Uuid = uuid;
            Name = name;
            Statements = statements;
        }

        public string Uuid { get; }
        public string Name { get; }
        public FSharpList<Tuple<string, string>> Statements { get; }
    }

    public sealed class Graph
    {
        public Graph(FSharpList<GraphItem> items) => Items = items;

        public FSharpList<GraphItem> Items { get; }
    }

    [GeneratedRegex("""^<urn:uuid:([^>]*)>\s+<([^>]*)>\s+"(.*)"\s*\.\s*$""")]
    private static partial Regex Statement();

    /// <summary>Reads a graph. Lines that are no statement are skipped; statements are grouped by
    /// uuid in the order the uuids first appear.</summary>
    public static Graph parse(string text)
    {
        var items = new List<(string Uuid, List<Tuple<string, string>> Statements)>();
        var byUuid = new Dictionary<string, List<Tuple<string, string>>>();
        foreach (var line in text.Split('\n'))
        {
            var m = Statement().Match(line.TrimEnd('\r'));
            if (!m.Success)
                continue;
            string uuid = m.Groups[1].Value;
            if (!byUuid.TryGetValue(uuid, out var statements))
            {
                statements = [];
                byUuid[uuid] = statements;
                items.Add((uuid, statements));
            }

            string predicate = m.Groups[2].Value;
            if (predicate.StartsWith(Namespace, StringComparison.Ordinal))
                predicate = predicate[Namespace.Length..];
            statements.Add(Tuple.Create(predicate, m.Groups[3].Value));
        }

        return new Graph(ListModule.OfSeq(items.Select(i => new GraphItem(
            i.Uuid,
            i.Statements.FirstOrDefault(s => s.Item1 == "name")?.Item2 ?? "",
            ListModule.OfSeq(i.Statements.Where(s => s.Item1 != "name"))))));
    }

    /// <summary>Writes the graph at the stream's position; each item's name comes after its
    /// canonical path statement, or first if it has none.</summary>
    public static void serialize(Stream stream, Graph graph)
    {
        var text = new StringBuilder();
        foreach (var item in graph.Items)
        {
            var statements = item.Statements.ToList();
            int at = statements.FindIndex(s => s.Item1 == "canonical") + 1;
            statements.Insert(at, Tuple.Create("name", item.Name));
            foreach (var (predicate, value) in statements)
                text.Append($"<urn:uuid:{item.Uuid}> <{Namespace}{predicate}> \"{value}\".\n");
        }

        var bytes = Encoding.UTF8.GetBytes(text.ToString());
        stream.Write(bytes);
    }
}
