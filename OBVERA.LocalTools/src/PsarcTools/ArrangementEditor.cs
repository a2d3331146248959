using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;

namespace OBVERA.LocalTools.PsarcTools;

/// <summary>
/// One arrangement's edited values: the tone it starts with, the tones it changes to (comma
/// separated, in slot order A to D) and the scroll speed as typed.
/// </summary>
public record ArrangementEditData(string PersistentId, string ToneBase, string Tones, string ScrollSpeed);

/// <summary>Writes edited arrangement values into a package's arrangement manifests.</summary>
public static class ArrangementEditor
{
    private static readonly string[] ToneSlots = ["Tone_A", "Tone_B", "Tone_C", "Tone_D"];

    /// <summary>
    /// Sets the tones of each edited arrangement, matched by persistent id, and its scroll speed
    /// when that reads as a number (spread over its difficulty levels as a repair does). Other
    /// manifest values are kept as they are.
    /// </summary>
    public static async Task UpdateArrangementProperties(string filePath, List<ArrangementEditData> edits)
    {
        var byId = edits.ToDictionary(e => e.PersistentId, StringComparer.OrdinalIgnoreCase);
        await using var session = PsarcEditSession.Begin(filePath);

        await PsarcEditor.EditFiles(session.Psarc,
            new EditOptions(EditMode.InMemory, true),
            file => file.Name.StartsWith("manifests/", StringComparison.OrdinalIgnoreCase)
                    && file.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase),
            file =>
            {
                file.Data.Position = 0;
                var manifest = JsonNode.Parse(file.Data)!;
                bool changed = false;
                foreach (var (_, entry) in manifest["Entries"]!.AsObject())
                {
                    var attributes = entry!["Attributes"]!.AsObject();
                    if (attributes["PersistentID"]?.GetValue<string>() is not { } id || !byId.TryGetValue(id, out var edit))
                        continue;

                    attributes["Tone_Base"] = edit.ToneBase;
                    var tones = edit.Tones.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < ToneSlots.Length; i++)
                        attributes[ToneSlots[i]] = i < tones.Length ? tones[i] : string.Empty;

                    if (float.TryParse(edit.ScrollSpeed, NumberStyles.Float, CultureInfo.CurrentCulture, out var speed))
                    {
                        int levels = (attributes["MaxPhraseDifficulty"]?.GetValue<int>() ?? 0) + 1;
                        attributes["DynamicVisualDensity"] = new JsonArray(
                            RepairTools.CreateDynamicVisualDensity(levels, (decimal)speed).Select(v => (JsonNode?)v).ToArray());
                    }
                    changed = true;
                }

                return changed
                    ? new NamedEntry(file.Name, new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(manifest)))
                    : file;
            });

        session.Commit();
    }
}
