/*
 * Supplies JSON options for reading manifests. `Options` adds a converter factory that makes
 * float, double and int fields, plain or nullable, tolerant of numbers sent as strings or written
 * badly, while `EditOptions` relies on the serializer's own number handling instead. For each
 * supported type the factory builds a `Number` or `Nullable` converter, handing it that type's
 * `TryParse` and a reader call. Both converters route every non-null token through `TryRead` and
 * fall back to the default or null when it fails.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OBVERA.LocalTools.PsarcTools;

internal static class ManifestJson
{
    /// <summary>
    /// Some packs ship manifest values with invalid <i>numbers</i> - comma decimals,
    /// or a copy-pasted "1.16666,666666" for a SongLength.
    /// Values that can't be read as numbers come out as <c>null</c>/<c>0</c> instead.
    /// </summary>
    private sealed class LenientNumberConverterFactory : JsonConverterFactory
    {
        /// <summary>
        /// Any other numeric type, such as long or decimal, keeps the serializer's default
        /// handling.
        /// </summary>
        public override bool CanConvert(Type t)
            => t == typeof(float) || t == typeof(double) || t == typeof(int)
            || t == typeof(float?) || t == typeof(double?) || t == typeof(int?);

        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions options)
        {
            if (t == typeof(float))
                return new Number<float>(float.TryParse, (ref Utf8JsonReader r) => r.GetSingle());
            if (t == typeof(double))
                return new Number<double>(double.TryParse, (ref Utf8JsonReader r) => r.GetDouble());
            if (t == typeof(int))
                return new Number<int>(int.TryParse, (ref Utf8JsonReader r) => r.GetInt32());
            if (t == typeof(float?))
                return new Nullable<float>(float.TryParse, (ref Utf8JsonReader r) => r.GetSingle());
            if (t == typeof(double?))
                return new Nullable<double>(double.TryParse, (ref Utf8JsonReader r) => r.GetDouble());
            // `CanConvert` admits only six types, so this last branch is reached only for int?.
            return new Nullable<int>(int.TryParse, (ref Utf8JsonReader r) => r.GetInt32());
        }
    }
    /// <summary>
    /// Shared and built once; the factory creates its converters per type on first use.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new LenientNumberConverterFactory() }
    };

    /// <summary>
    /// Options for reading a manifest back for editing.
    /// </summary>
    public static readonly JsonSerializerOptions EditOptions = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Matches the shape of `float.TryParse`, `double.TryParse` and `int.TryParse` with style and
    /// provider, so those method groups bind directly.
    /// </summary>
    private delegate bool TryParse<T>(
        string s, NumberStyles style, IFormatProvider provider, out T value);

    private delegate T ReadNumber<T>(ref Utf8JsonReader reader);

    /// <summary>
    /// Returns false when the token can't be read, and each converter then substitutes its own
    /// fallback value.
    /// </summary>
    private static bool TryRead<T>(
        ref Utf8JsonReader reader, TryParse<T> parse, ReadNumber<T> read, out T value)
    {
        switch (reader.TokenType)
        {
            // `NumberStyles.Float` has no thousands separator, so a string such as "1,5" fails to
            // parse and the field falls back to its default.
            case JsonTokenType.String:
                // Invariant only - Rocksmith's own JSON always uses '.'.
                return parse(reader.GetString()?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

            case JsonTokenType.Number:
                // An int field holding a fractional or out-of-range number would
                // throw under GetInt32; it's truncated instead.
                if (typeof(T) == typeof(int) && !reader.TryGetInt32(out _))
                {
                    // For example, 12.7 is read as a double and cast to 12.
                    value = (T)(object)(int)reader.GetDouble();
                    return true;
                }
                value = read(ref reader);
                return true;

            // True, false, objects and arrays aren't numbers, so the caller falls back.
            default:
                value = default!;
                return false;
        }
    }

    private sealed class Number<T> : JsonConverter<T> where T : struct
    {
        private readonly TryParse<T> _parse;
        private readonly ReadNumber<T> _read;

        public Number(TryParse<T> parse, ReadNumber<T> read)
        {
            _parse = parse;
            _read = read;
        }

        /// <summary>
        /// Gives 0 for a null or unreadable value, because a non-nullable field can't hold null.
        /// </summary>
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return default;
            return TryRead(ref reader, _parse, _read, out var value) ? value : default;
        }

        /// <summary>
        /// Serializes with default options, so output uses standard number formatting rather than
        /// this converter.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value);
    }

    private sealed class Nullable<T> : JsonConverter<T?> where T : struct
    {
        private readonly TryParse<T> _parse;
        private readonly ReadNumber<T> _read;

        public Nullable(TryParse<T> parse, ReadNumber<T> read)
        {
            _parse = parse;
            _read = read;
        }

        /// <summary>
        /// Makes the serializer hand null tokens and null values to this converter, which is why
        /// `Read` and `Write` both deal with null.
        /// </summary>
        public override bool HandleNull => true;

        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;
            return TryRead(ref reader, _parse, _read, out var value) ? value : null;
        }

        public override void Write(Utf8JsonWriter writer, T? value, JsonSerializerOptions options)
        {
            if (value is { } v)
                JsonSerializer.Serialize(writer, v);
            else
                writer.WriteNullValue();
        }
    }
}
