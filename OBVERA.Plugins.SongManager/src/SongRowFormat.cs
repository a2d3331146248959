using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.Ignition;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBVERA.Plugins.SongManager;

/// <summary>Pure formatting for Song Library rows: the single status chip, union art, and
/// relative dates. No controls, no view models, no I/O.</summary>
internal static class SongRowFormat
{
    /// <summary>Artist-hashed primary colors for union album art tiles.</summary>
    internal static readonly string[] ArtColors =
    {
        "#FF6B4E2E", "#FF2E5D6B", "#FF5B2E3A", "#FF3E4E7A",
        "#FF4A6B2E", "#FF6B2E5E", "#FF2E6B55", "#FF7A5A2E",
    };

    /// <summary>The quality issues named on their own chip; every other issue is counted on a
    /// shared chip.</summary>
    private static readonly SongIssueType[] NamedIssues =
        [SongIssueType.AudioOutOfSync, SongIssueType.NoDynamicDifficulty, SongIssueType.OldToolkit];

    /// <summary>What the row's single status chip carries: its word, its tone, and its tooltip, or
    /// None when there is nothing to chip.</summary>
    /// <param name="song">The row to read.</param>
    /// <returns>The row's one status, or None when its Status chip stays empty.</returns>
    public static SongStatus Status(Song song)
    {
        var chips = Chips(song);
        // The first chip in priority order is the row's single status, so Status and Chips never
        // disagree about what leads.
        return chips is [{ } first, ..] ? first : SongStatus.None;
    }

    /// <summary>Every status chip a row carries, in priority order: an update on Ignition first,
    /// then a report, then its quality issues, else a Repaired chip.</summary>
    /// <param name="song">The row to read.</param>
    /// <returns>The row's chips in drawing order.</returns>
    public static IReadOnlyList<SongStatus> Chips(Song song)
    {
        var chips = new List<SongStatus>(capacity: 3);
        if (SongFilterPredicates.IsUpdateAvailable(song))
        {
            var tooltip = string.IsNullOrEmpty(song.LatestIgnitionVersion)
                ? "A newer version is on Ignition"
                : "Version " + song.LatestIgnitionVersion + " is on Ignition";

            // Name what THIS copy says, so a row flagged over its title instead of its version
            // explains itself.
            var yours = IgnitionCollectionComparer.LocalVersionSignals(song);
            if (yours.Count > 0)
            {
                tooltip += ". Yours: " + string.Join(", ", yours.Select(s => s.Item2 + " (" + s.Item1 + ")"));
            }

            chips.Add(new SongStatus(SongStatusKind.Update, "Update on Ignition", StatusTone.Accent, tooltip));
        }

        // A report on the song comes ahead of its quality issues.
        if (SongAttention.IsReported(song))
        {
            chips.Add(new SongStatus(
                SongStatusKind.Reported,
                "Reported",
                StatusTone.Warning,
                "Someone reported a problem with this song on Ignition"));
        }

        // Unknown issues are dropped and duplicates merged before counting, and an issue the user
        // ignored counts as gone, so a song whose issues are all ignored can still show Repaired.
        var issues = song.QualityIssues
            .Where(SongIssueCatalog.IsKnown)
            .Distinct()
            .Where(i => !song.IgnoredIssues.Contains(i.ToString()))
            .ToList();

        static string Tip(IEnumerable<SongIssueType> issues) =>
            string.Join(
                Environment.NewLine,
                issues.Select(SongIssueCatalog.Get)
                      .OrderByDescending(i => i.Severity)
                      .Select(i => i.Title));

        if (issues.Count > 0)
        {
            if (issues.Contains(SongIssueType.AudioOutOfSync))
            {
                chips.Add(new SongStatus(
                    SongStatusKind.OutOfSync,
                    "Out of sync",
                    StatusTone.Danger,
                    Tip([SongIssueType.AudioOutOfSync])));
            }

            if (issues.Contains(SongIssueType.NoDynamicDifficulty))
            {
                chips.Add(new SongStatus(
                    SongStatusKind.NeedsDd,
                    "Needs DD",
                    StatusTone.Warning,
                    Tip([SongIssueType.NoDynamicDifficulty])));
            }

            if (issues.Contains(SongIssueType.OldToolkit))
            {
                chips.Add(new SongStatus(
                    SongStatusKind.OldToolkit,
                    "Old toolkit",
                    StatusTone.Warning,
                    Tip([SongIssueType.OldToolkit])));
            }

            // Everything outside the three named issues lands on one shared chip, whose tooltip
            // lists those issues by severity.
            var rest = issues.Where(i => !NamedIssues.Contains(i)).ToList();
            if (rest.Count > 0)
            {
                // Beside a named chip the shared chip reads as an overflow count, so OutOfSync
                // plus two others gives "Out of sync" and "+2"; alone it reads "1 issue" or "3
                // issues".
                var word = issues.Count > rest.Count ? $"+{rest.Count}" :
                    rest.Count == 1 ? "1 issue" : $"{rest.Count} issues";
                chips.Add(new SongStatus(SongStatusKind.Issues, word, StatusTone.Warning, Tip(rest)));
            }
        }

        // Only once no issue is left does a repaired song show its chip.
        else if (song.RepairStatus is RepairStatus.Repaired
            or RepairStatus.RepairedDynamicDifficulty
            or RepairStatus.RepairedMaxFive
            or RepairStatus.RepairedDynamicDifficultyMaxFive)
        {
            chips.Add(new SongStatus(
                SongStatusKind.Repaired, "Repaired", StatusTone.Success, "Repaired by OBVERA"));
        }

        return chips;
    }

    /// <summary>Formats a date as a human relative string (Today, 3 days ago, Never).</summary>
    /// <param name="when">The timestamp, or null for Never.</param>
    /// <param name="now">Current machine time (local calendar dates).</param>
    /// <returns>A short relative phrase.</returns>
    public static string RelativeTime(DateTime? when, DateTime now)
    {
        if (when is not { } value)
        {
            return "Never";
        }

        // Whole calendar days, so 23:59 yesterday against 00:01 today is already "Yesterday"; a
        // future date falls into "Today".
        var days = (now.Date - value.Date).Days;
        return days switch
        {
            <= 0 => "Today",
            1 => "Yesterday",
            < 7 => $"{days} days ago",
            < 30 => Plural(days / 7, "week"),
            < 365 => Plural(Math.Max(1, days / 30), "month"),
            _ => Plural(days / 365, "year"),
        };

        static string Plural(int n, string unit) => n == 1 ? $"1 {unit} ago" : $"{n} {unit}s ago";
    }

    /// <summary>Mastery as a whole percent for the Mastery column.</summary>
    /// <param name="mastery">Mastery fraction 0..1, or null.</param>
    /// <returns>Empty string when there is no value to show.</returns>
    public static string MasteryText(double? mastery)
    {
        if (mastery is not { } value)
        {
            return string.Empty;
        }

        // Out-of-range input is pinned rather than shown, so 1.2 prints "100%" and -0.1 prints
        // "0%"; 0.456 rounds to "46%".
        var clamped = Math.Clamp(value, 0, 1);
        var percent = Math.Round(clamped * 100);
        return $"{percent:0}%";
    }

    /// <summary>Play count word for the Plays column, singular at 1.</summary>
    /// <param name="plays">Recorded plays, 0 or more.</param>
    /// <returns>"1 play" or "9 plays".</returns>
    public static string PlaysText(int plays) =>
        plays == 1 ? "1 play" : $"{plays:N0} plays";

    /// <summary>One or two capital letters of a title for its album-art tile ("Gritty Gravel" gives
    /// "GG"); "?" when there are no letters to show.</summary>
    public static string Initials(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return "?";
        }

        // Only spaces split words, so "Rock-n-Roll Night" gives "RN"; a word with no letter or
        // digit adds nothing, and "..." alone gives "?".
        var words = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var firstLetters = words.Select(w => w.FirstOrDefault(char.IsLetterOrDigit))
                                .Where(c => c != default)
                                .Take(2)
                                .Select(char.ToUpperInvariant)
                                .ToArray();
        return firstLetters.Length > 0 ? new string(firstLetters) : "?";
    }

    /// <summary>A stable album-art tile color for an artist: every song by the same artist shares a
    /// tile, like an album cover.</summary>
    /// <param name="artist">Artist name, or null for "Unknown".</param>
    /// <returns>A hex color from the art palette.</returns>
    public static string ArtColor(string artist)
    {
        unchecked
        {
            var hash = 17;
            // Lower-casing first makes "ACDC" and "acdc" share a colour; null hashes like an empty
            // name.
            foreach (var ch in (artist ?? string.Empty).ToLowerInvariant())
            {
                hash = (hash * 31) + ch;
            }

            // Unchecked lets the hash wrap, and casting to uint before the modulo keeps a wrapped
            // negative hash from giving a negative index, so the result always lies in 0..7.
            return ArtColors[(int)((uint)hash % (uint)ArtColors.Length)];
        }
    }
}
