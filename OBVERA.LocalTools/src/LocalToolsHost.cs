/*
 * Declares regular expressions generated at build time that match digit runs, bracket or
 * backtick-number fragments, hex literals, stack-frame method names, failure summaries, whitespace
 * runs and file names with listed extensions.
 */
using System.Text.RegularExpressions;

namespace OBVERA.LocalTools;

public static partial class LocalToolsHost
{
    [GeneratedRegex(
        @"\d+")]
    private static partial Regex GeneratedValidationNumberRegex();

    /// <summary>
    /// Matches a bracketed run such as [abc], or a backtick followed by digits such as `2.
    /// </summary>
    [GeneratedRegex(
        @"\[[^\]]*\]|`\d+")]
    private static partial Regex GeneratedValidationStackLineRegex();

    [GeneratedRegex(
        @"\b0x[0-9a-fA-F]+\b")]
    private static partial Regex GeneratedValidationHexRegex();

    [GeneratedRegex(
        @"^\s*at (?<method>[^\s(]+)\(",
        RegexOptions.Multiline)]
    private static partial Regex GeneratedValidationStackMarkerRegex();

    [GeneratedRegex(
        @"(?<verb>\b(?:failed|skipped|crashed) for)\s+[^:]{1,160}:",
        RegexOptions.IgnoreCase)]
    private static partial Regex GeneratedValidationSummaryRegex();

    [GeneratedRegex(
        @"\s+")]
    private static partial Regex GeneratedValidationWhitespaceRegex();

    /// <summary>
    /// Colons, quotes and slashes cannot appear in the name, so in C:\x\song.psarc only song.psarc
    /// matches.
    /// </summary>
    [GeneratedRegex(
        @"[^\s:'""\\/]+\.(?:psarc|json|xml|sng|wem|ogg|wav|bnk|dds|zip|exe|dll)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex GeneratedPsarcPertinentPathRegex();
}
