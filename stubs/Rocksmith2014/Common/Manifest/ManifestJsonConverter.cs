// Stand-in for Rocksmith2014.Common.Manifest: the JSON form of Manifest under plain
// System.Text.Json. Entries is written as a JSON object by id, F# options as their value or
// nothing, and null values are left out.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Rocksmith2014.Common.Manifest;

internal sealed class ManifestJsonConverter : JsonConverter<Manifest>
{
    // The caller's options (number handling, converters) plus the option converter and null
    // omission, made once per options instance.
    private static readonly ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> Inner = new();

    private static JsonSerializerOptions InnerOptions(JsonSerializerOptions options) =>
        Inner.GetValue(options, static o =>
        {
            var inner = new JsonSerializerOptions(o) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
            inner.Converters.Add(new OptionConverterFactory());
            return inner;
        });

    public override Manifest Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("A manifest must be a JSON object.");

        var inner = InnerOptions(options);
        var entries = new List<Tuple<string, AttributesContainer>>();
        string modelName = null, insertRoot = null;
        int? iterationVersion = null;
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            string property = reader.GetString();
            reader.Read();
            switch (property)
            {
                case "Entries" when reader.TokenType == JsonTokenType.StartObject:
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                    {
                        string id = reader.GetString();
                        reader.Read();
                        entries.Add(Tuple.Create(id, JsonSerializer.Deserialize<AttributesContainer>(ref reader, inner)));
                    }
                    break;
                case "ModelName":
                    modelName = reader.GetString();
                    break;
                case "IterationVersion":
                    iterationVersion = JsonSerializer.Deserialize<int?>(ref reader, inner);
                    break;
                case "InsertRoot":
                    insertRoot = reader.GetString();
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }

        return new Manifest(MapModule.OfSeq(entries), modelName, iterationVersion, insertRoot);
    }

    public override void Write(Utf8JsonWriter writer, Manifest value, JsonSerializerOptions options)
    {
        var inner = InnerOptions(options);
        writer.WriteStartObject();
        writer.WriteStartObject("Entries");
        foreach (var entry in value.Entries)
        {
            writer.WritePropertyName(entry.Key);
            JsonSerializer.Serialize(writer, entry.Value, inner);
        }
        writer.WriteEndObject();
        if (value.ModelName is not null)
            writer.WriteString("ModelName", value.ModelName);
        if (value.IterationVersion is { } version)
            writer.WriteNumber("IterationVersion", version);
        if (value.InsertRoot is not null)
            writer.WriteString("InsertRoot", value.InsertRoot);
        writer.WriteEndObject();
    }

    private sealed class OptionConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) =>
            typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(FSharpOption<>);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(OptionConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()));
    }

    // JSON null is None (the serializer sets null itself); any other value is Some.
    private sealed class OptionConverter<T> : JsonConverter<FSharpOption<T>>
    {
        public override FSharpOption<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            FSharpOption<T>.Some(JsonSerializer.Deserialize<T>(ref reader, options));

        public override void Write(Utf8JsonWriter writer, FSharpOption<T> value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize(writer, value.Value, options);
    }
}
