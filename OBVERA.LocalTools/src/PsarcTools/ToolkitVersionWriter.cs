/*
 * Reads and rewrites the plain-text toolkit.version entry of a PSARC, which holds "Key: Value"
 * lines and parenthesised comment tokens. The four methods taking a PSARC open that entry and pass
 * it, with a dictionary of updates, to UpdateTkVersionStream, which returns a new in-memory copy
 * instead of writing into the archive. An update with an empty value becomes a comment token, and
 * all comments are merged into one de-duplicated Package Comment line at the end.
 */
using Microsoft.IO;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace OBVERA.LocalTools.PsarcTools;

public class ToolkitVersionWriter
{

    public static async Task<bool> HasRemasterMarkerAsync(string psarcPath)
    {
        // Every exception, from opening the file to reading the entry, is reported as false, and
        // so is null content.
        try
        {
            await using var stream = new FileStream(psarcPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            await using var psarc = PSARC.Read(stream);
            var content = await PsarcFileTools.TryGetFileContentsAsync("toolkit.version", psarc).ConfigureAwait(false);
            return content is not null && content.Contains("(Remastered by OBVERA)", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds a single comment to the "Package Comment" line of the toolkit.version entry in the given PSARC.
    /// </summary>
    public static async Task<Stream> AddPackageComment(PSARC psarc, string comment)
    {
        await using var entryStream = await psarc.GetEntryStream("toolkit.version").ConfigureAwait(false);

        return UpdateTkVersionStream(entryStream, new Dictionary<string, string> { { comment, string.Empty } });
    }

    /// <summary>
    /// Adds multiple comments to the "Package Comment" line of the toolkit.version entry in the given PSARC.
    /// </summary>
    public static async Task<Stream> AddPackageComments(PSARC psarc, List<string> comments)
    {
        await using var entryStream = await psarc.GetEntryStream("toolkit.version").ConfigureAwait(false);

        // Each comment becomes a key with an empty value, which UpdateTkVersionStream treats as a
        // comment; duplicate items in the list make ToDictionary throw.
        var commentsExtensions = comments.ToDictionary(c => c, _ => string.Empty);

        return UpdateTkVersionStream(entryStream, commentsExtensions);
    }

    public static async Task<Stream> UpdateEntry(PSARC psarc, string attribute, string value)
    {
        await using var entryStream = await psarc.GetEntryStream("toolkit.version").ConfigureAwait(false);

        return UpdateTkVersionStream(entryStream, new Dictionary<string, string> { { attribute, value } });
    }

    public static async Task<Stream> UpdateEntries(PSARC psarc, Dictionary<string, string> updates)
    {
        await using var entryStream = await psarc.GetEntryStream("toolkit.version").ConfigureAwait(false);

        return UpdateTkVersionStream(entryStream, updates);
    }

    private static bool IsCommentToken(string s)
    {
        s = s.Trim();
        return s.StartsWith('(') && s.EndsWith(')');
    }

    public static MemoryStream UpdateTkVersionStream(Stream inputStream, Dictionary<string, string> updates)
    {
        // Reading starts from the beginning whatever the caller's position, and the reader leaves
        // the input open so the caller still owns it.
        inputStream.Position = 0;

        using var reader = new StreamReader(inputStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);

        var lines = new List<string>();
        var keyIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var comments = new List<string>();
        var commentSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddComment(string token)
        {
            token = token.Trim();
            if (token.Length > 0 && commentSet.Add(token))
                comments.Add(token);
        }

        while (true)
        {
            var line = reader.ReadLine();
            if (line is null) break;

            var idx = line.IndexOf(':');
            // Because idx > 0 requires a non-empty key, a line beginning with ":" falls through
            // and is kept as plain text.
            if (idx > 0)
            {
                // "Key: Value" line
                var key = line[..idx].Trim();

                if (key.Equals("Package Comment", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var token in SplitCommentTokens(line[(idx + 1)..]))
                        AddComment(token);
                    continue; // Don't preserve - we'll rewrite below.
                }

                // Keys are matched ignoring case. Duplicate keys are all kept as lines, but only
                // the first one is indexed, so only the first is updated.
                if (!keyIndex.ContainsKey(key))
                    keyIndex[key] = lines.Count;
                lines.Add(line);
            }
            else if (IsCommentToken(line))
            {
                // A line that is a bare "(...)" token is moved into the Package Comment line
                // instead of staying in place.
                AddComment(line);
            }
            else
            {
                lines.Add(line);
            }
        }

        // Now apply or append updates
        foreach (var (key, value) in updates)
        {
            // An empty value marks the key as a comment token. For example, {"(fixed)", ""} adds
            // "(fixed)" once, ignoring case.
            if (value == string.Empty)
            {
                AddComment(key);
            }
            else
            {
                // The rewritten line uses the casing from updates, so "artist: x" updated with key
                // "Artist" and value "y" becomes "Artist: y".
                if (keyIndex.TryGetValue(key, out var lineIndex))
                {
                    // Update existing line (normalise spacing)
                    lines[lineIndex] = $"{key}: {value}";
                }
                else
                {
                    // Append new line
                    lines.Add($"{key}: {value}");
                }
            }
        }

        // Comments keep first-seen order, with tokens from the file before new ones, and no line
        // is written when there are none.
        if (comments.Count > 0)
            lines.Add($"Package Comment: {string.Join(" ", comments)}");

        // Lines are joined with "\n" and no trailing newline, Encoding.UTF8.GetBytes writes no
        // byte order mark even if the input had one, and the stream starts at position 0.
        return new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
    }

    // Split a run of comment tokens into individual "(...)" tokens by counting nested parentheses
    private static IEnumerable<string> SplitCommentTokens(string value)
    {
        // Text outside parentheses and stray ")" are ignored, and an unclosed "(" yields nothing.
        // For " (a (b)) x (c" the only result is "(a (b))".
        var depth = 0;
        int start = -1;
        for (var i = 0; i < value.Length; ++i)
        {
            if (value[i] == '(')
            {
                if (depth == 0)
                    start = i;
                ++depth;
            }
            else if (value[i] == ')' && depth > 0)
            {
                --depth;
                if (depth == 0 && start >= 0)
                {
                    yield return value[start..(i + 1)];
                    start = -1;
                }
            }
        }
    }
}
