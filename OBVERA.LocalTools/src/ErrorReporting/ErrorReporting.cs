/*
 * Helps decide which errors to report and describes where they came from. ErrorFingerprint reduces
 * a message to a key in which subjects, quoted values, paths, file names and numbers become
 * placeholders. ErrorReportLimiter counts calls per key and allows only the first few. ErrorOrigin
 * condenses an exception's stack trace into a short chain of Type.Method names.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace OBVERA.LocalTools.ErrorReporting;

// Same failure, different instance: messages naming a quoted or path-like instance are grouped with it removed.
internal static partial class ErrorFingerprint
{
    /// <summary>
    /// A quote counts only when it starts after whitespace, '(' or '=' and ends before whitespace,
    /// punctuation or the end, so an apostrophe inside a word is left alone.
    /// </summary>
    [GeneratedRegex(@"(?<=^|[\s(=])(?:'.*?'|"".*?"")(?=[\s.,;:)]|$)")]
    private static partial Regex Quoted();
    /// <summary>
    /// A path may continue past a space only while each further piece contains a backslash and does
    /// not start a new drive, so C:\Program Files\x is taken whole.
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z]:\\[^\s:'""]*(?:\s(?![A-Za-z]:)[^\s:'""]*\\[^\s:'""]*)*")]
    private static partial Regex WindowsPath();
    [GeneratedRegex(@"\\\\[^\s:'""]+")]
    private static partial Regex UncPath();
    [GeneratedRegex(@"[^\s:'""\\/]+\.(?:psarc|json|xml|sng|wem|ogg|wav|bnk|dds|zip|exe|dll)\b", RegexOptions.IgnoreCase)]
    private static partial Regex FileName();
    /// <summary>
    /// Replaces what a failure was for, up to the next colon within 160 characters, keeping the
    /// verb.
    /// </summary>
    [GeneratedRegex(@"(?<verb>\b(?:failed|skipped|crashed) for)\s+[^:]{1,160}:", RegexOptions.IgnoreCase)]
    private static partial Regex ForSubject();
    [GeneratedRegex(@"\b0x[0-9A-Fa-f]+\b")]
    private static partial Regex Hex();
    [GeneratedRegex(@"\d+")]
    private static partial Regex Number();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    public static string For(string message)
    {
        // Replacements run innermost first, and order matters. Subjects and quoted values go
        // before paths, so a quoted path becomes '*'. Hex goes before plain numbers, so 0x1F
        // becomes one # rather than #x#F. Example: Import failed for Song A: 'C:\a.psarc' missing
        // 12 bytes becomes Import failed for *: '*' missing # bytes.
        var fingerprint = Spaces().Replace(Number().Replace(Hex().Replace(FileName().Replace(
            UncPath().Replace(WindowsPath().Replace(Quoted().Replace(ForSubject().Replace(
                message.Trim(), "${verb} *:"), "'*'"), "<path>"), "<path>"), "<file>"), "#"), "#"), " ");
        // Messages that match in their first 300 characters after replacement share a key.
        return fingerprint.Length <= 300 ? fingerprint : fingerprint[..300];
    }
}

internal static partial class ErrorOrigin
{
    [GeneratedRegex(@"^\s*at (?<method>[^\s(]+)\(", RegexOptions.Multiline)]
    private static partial Regex Frame();
    // Generic arity markers and bracketed type arguments, removed from the shown method name.
    [GeneratedRegex(@"`\d+|\[[^\]]*\]")]
    private static partial Regex Generic();

    public static string Suffix(Exception ex, int frames = 3) =>
        Describe(ex, frames) is { Length: > 0 } origin ? $" [at {origin}]" : "";
    public static string Describe(Exception ex, int frames = 3)
    {
        // With no stack trace the origin is empty, and Suffix then adds nothing.
        if (string.IsNullOrEmpty(ex.StackTrace)) return "";
        var methods = new List<string>();
        foreach (Match frame in Frame().Matches(ex.StackTrace))
        {
            var method = frame.Groups["method"].Value;
            // Throw helpers only raise the exception; they say nothing about where it came from.
            if (method.Contains("ThrowHelper")) continue;
            // Framework frames are skipped once a frame has been recorded.
            if ((method.StartsWith("System.") || method.StartsWith("Microsoft.")) && methods.Count > 0) continue;
            var parts = Generic().Replace(method, "").Split('.');
            // Keeps the last two dotted parts, so A.B.Parser.Read shows as Parser.Read;
            // consecutive frames that give the same name are recorded once.
            var displayed = parts.Length >= 2 ? $"{parts[^2]}.{parts[^1]}" : parts[^1];
            if (methods.Count == 0 || methods[^1] != displayed) methods.Add(displayed);
            if (methods.Count == frames) break;
        }
        // The innermost frame comes first, so Parser.Read < Loader.Load means Read was called from
        // Load.
        return string.Join(" < ", methods);
    }
}

/// <summary>
/// With the default of 3, the first three calls for a fingerprint return true and every later call
/// returns false.
/// </summary>
internal sealed class ErrorReportLimiter(int perFingerprint = 3)
{
    private readonly ConcurrentDictionary<string, int> _sent = new();
    /// <summary>
    /// Counting stops at int.MaxValue, so the count never wraps to a negative number that would let
    /// reports through again.
    /// </summary>
    public bool ShouldReport(string fingerprint) =>
        _sent.AddOrUpdate(fingerprint, 1, (_, n) => n == int.MaxValue ? n : n + 1) <= perFingerprint;
}
