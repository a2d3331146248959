/*
 * Filters names by suffix, ignoring case. The extension is matched as plain trailing text, so
 * "sng" also matches a name ending in "xsng".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBVERA.LocalTools.PsarcTools;

public static class EnumerationUtil
{
    public static List<string> FilterFilesWithExtension(
        this IEnumerable<string> files,
        string extension)
    {
        // keep files matching the given extension (case-insensitive)
        return files.Where(file =>
            file.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
