using System;
using System.Linq;

namespace OBVERA.Plugins.Settings;

/// <summary>
/// Settings-page search matching: every space-separated word of the
/// query must appear somewhere in the row/section text, case-insensitively; an empty or blank
/// query matches everything.
/// </summary>
internal static class SettingsSearch
{
    /// <summary>True when the row/section text contains every space-separated query word (case-insensitive, word order ignored); an empty or blank query matches everything.</summary>
    public static bool Matches(string? query, params string?[] texts)
    {
        // Blank input returns before splitting, so a query of only spaces matches every row.
        if (string.IsNullOrWhiteSpace(query)) return true;

        // Empty and null texts are dropped before joining with single spaces, so a query word can
        // match across the boundary of two texts, e.g. "folder path" as one word would not, but "r
        // pa" can.
        var haystack = string.Join(' ', texts.Where(t => !string.IsNullOrEmpty(t)));
        // Trimmed, empty-free splitting means repeated spaces in the query add no empty word, and
        // empty words would otherwise match everything.
        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(word => haystack.Contains(word, StringComparison.OrdinalIgnoreCase));
    }
}
