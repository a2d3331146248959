using System;
using System.Text.RegularExpressions;

namespace Rocksmith2014.Essentials;

/// <summary>
/// Reads "Name: value" lines from toolkit metadata text.
/// </summary>
public class ToolkitMetadataParser
{
    private readonly string _text;

    public ToolkitMetadataParser(string text)
    {
        // Null text is rejected up front, because Regex.Match would otherwise throw on every Parse
        // call.
        _text = text ?? throw new ArgumentNullException(nameof(text));
    }

    /// <summary>Returns the attribute value or <paramref name="defaultValue"/> when attribute is not found.</summary>
    public string? Parse(string attribute, string? defaultValue = null)
    {
        // An empty attribute would match any line that contains ": ".
        if (string.IsNullOrEmpty(attribute)) throw new ArgumentException("Attribute cannot be null or empty.", nameof(attribute));

        var match = MatchLine(attribute);
        if (!match.Success)
            return defaultValue;

        // Only the first matching line is used, and its value runs to the end of the line.
        return match.Groups[1].Value;
    }

    /// <summary>Converts the attribute value using <paramref name="converter"/> or returns <paramref name="defaultValue"/> when attribute is not found.</summary>
    public T Parse<T>(string attribute, T defaultValue, Func<string, T> converter)
    {
        if (string.IsNullOrEmpty(attribute)) throw new ArgumentException("Attribute cannot be null or empty.", nameof(attribute));
        if (converter == null) throw new ArgumentNullException(nameof(converter));

        var match = MatchLine(attribute);
        if (!match.Success)
            return defaultValue;

        // Exceptions thrown by the converter are passed on to the caller, not replaced by the
        // default value.
        return converter(match.Groups[1].Value);
    }

    /// <summary>Returns the attribute value or <paramref name="defaultValue"/> when attribute is not found.</summary>
    public string? ParsePackage(string attribute, string? defaultValue = null)
    {
        // For example, ParsePackage("Version") looks for a line "Package Version: ...".
        return Parse("Package " + attribute, defaultValue);
    }

    /// <summary>Converts the attribute value using <paramref name="converter"/> or returns <paramref name="defaultValue"/> when attribute is not found.</summary>
    public T ParsePackage<T>(string attribute, T defaultValue, Func<string, T> converter)
    {
        return Parse<T>("Package " + attribute, defaultValue, converter);
    }

    /// <summary>
    /// Multiline anchors ^ at each line start. Leading BOM characters, spaces and tabs are skipped.
    /// At least one character must follow ": ", so an empty value counts as not found.
    /// </summary>
    private Match MatchLine(string attribute) => Regex.Match(_text, @"^[\uFEFF \t]*" + Regex.Escape(attribute) + ": ([^\r\n]+)", RegexOptions.Multiline);
}
