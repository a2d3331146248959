using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>
/// One arrangement rendered as a card on the song detail page: a letter badge, the title, the mastery,
/// and, when expanded, the same per-arrangement details the editor has.
/// </summary>
public sealed partial class ArrangementCard : ObservableObject
{
    /// <param name="now">Injected so the relative "N days ago" strings are deterministic.</param>
    public ArrangementCard(Arrangement arrangement, DateTime now)
    {
        Arrangement = arrangement;
        Letter = arrangement.BadgeLetter;
        Name = arrangement.BadgeTitle;
        IsVocals = arrangement.IsVocals;

        if (!IsVocals)
        {
            // An empty short name falls back to the raw tuning string, so HasTuning is true
            // whenever either has text.
            var tuning = TuningCategory.ShortName(arrangement);
            TuningText = tuning.Length > 0 ? tuning : arrangement.Tuning;
            Family = TuningCategory.Classify(arrangement);
        }

        // A null or zero DdMax both count as no dynamic difficulty; BuildDetails still shows a
        // known zero as "None".
        HasDd = (arrangement.DdMax ?? 0) > 0;
        // Mastery is treated as a 0–1 fraction, and values outside that range are pinned, so 1.25
        // shows as 100 and a negative value as 0.
        MasteryPercent = Math.Round(Math.Clamp(arrangement.Mastery ?? 0, 0, 1) * 100);
        StatsText = FormatStats(arrangement.Mastery, arrangement.PlayCount, arrangement.LastPlayed, now);
        TooltipText = BuildTooltip(arrangement);
        // Vocals get an empty list, which makes CanExpand false for them.
        Details = IsVocals ? new List<ArrangementDetailRow>() : BuildDetails(arrangement);
    }

    [ObservableProperty] private bool isExpanded;

    public Arrangement Arrangement { get; }
    public string Letter { get; }
    public string Name { get; }
    public bool IsVocals { get; }

    /// <summary>Vocals have no tuning or gameplay stats, so the subtitle is omitted for them.</summary>
    public bool ShowStats => !IsVocals;
    public bool HasTuning => TuningText.Length > 0;
    public bool HasDd { get; }
    public string TuningText { get; } = string.Empty;

    /// <summary>The tuning family this arrangement sorts into. Meaningless for vocals.</summary>
    public TuningFamily Family { get; }

    /// <summary>Mastery as a 0–100 percentage for the bar (0 when unknown).</summary>
    public double MasteryPercent { get; }

    /// <summary>"80% · 12 plays · 2 months ago", or the unplayed line when there's no play history.</summary>
    public string StatsText { get; }

    /// <summary>Everything the subtitle leaves out — tuning, note/chord and technique counts — or null when there's nothing to add beyond the title.</summary>
    public string? TooltipText { get; }

    /// <summary>Whether there's anything to expand into.</summary>
    public bool CanExpand => Details.Count > 0;

    /// <summary>The expanded content as label/value rows.</summary>
    public IReadOnlyList<ArrangementDetailRow> Details { get; }

    /// <summary>
    /// The expanded content: the tuning, the per-string offsets, the tuning frequency,
    /// the capo, the scroll speed, the DD levels, the base tone, the full tone list and the persistent id.
    /// </summary>
    public static List<ArrangementDetailRow> BuildDetails(Arrangement a)
    {
        var rows = new List<ArrangementDetailRow>();
        if (!string.IsNullOrWhiteSpace(a.Tuning)) rows.Add(new("Tuning", a.Tuning));
        var offsets = a.TuningOffsets;
        if (offsets is { Length: > 0 }) rows.Add(new("Tuning values", string.Join(", ", offsets.Select(o => o.ToString(CultureInfo.InvariantCulture)))));
        if (a.TuningPitch is { } pitch) rows.Add(new("Tuning pitch", FormatPitch(pitch)));
        // A capo of zero or below reads as "None" rather than "Fret 0".
        if (a.CapoFret is { } capo) rows.Add(new("Capo", capo <= 0 ? "None" : $"Fret {capo}"));
        // Keeps one to two decimals: 1 becomes "1.0", 1.255 becomes "1.26".
        if (a.ScrollSpeed is { } speed) rows.Add(new("Scroll speed", speed.ToString("0.0#", CultureInfo.InvariantCulture)));
        if (a.DdMax is { } dd) rows.Add(new("DD levels", dd > 0 ? dd.ToString(CultureInfo.InvariantCulture) : "None"));
        if (!string.IsNullOrWhiteSpace(a.ToneBase)) rows.Add(new("Base tone", a.ToneBase));
        if (!string.IsNullOrWhiteSpace(a.Tones)) rows.Add(new("Tones", a.Tones));
        if (!string.IsNullOrWhiteSpace(a.PersistentId)) rows.Add(new("Persistent ID", a.PersistentId));
        return rows;
    }

    /// <summary>
    /// A tuning pitch rendered as note + cents offset from concert A (440 Hz), the way tuners show it:
    /// <c>440 →</c> "A440", <c>438 →</c> "A438 (-8 cents)", <c>220 →</c> "A220 (-1200 cents)". An unknown (non-positive) pitch just echoes back.
    /// </summary>
    public static string FormatPitch(double hz)
    {
        var label = "A" + Math.Round(hz, 2).ToString("0.##", CultureInfo.InvariantCulture);
        // The 0.01 Hz tolerance keeps 440.004 from showing "(0 cents)", and the non-positive guard
        // keeps Log2 off zero and negative values.
        if (hz <= 0 || Math.Abs(hz - 440) < 0.01) return label;
        // For example, 438 gives 1200 × log2(438/440) ≈ -7.9, which rounds to -8.
        var cents = (int)Math.Round(1200 * Math.Log2(hz / 440));
        return label + " (" + cents.ToString(CultureInfo.InvariantCulture) + " cents)";
    }

    private static string? BuildTooltip(Arrangement a)
    {
        var lines = new List<string>();

        // The tuning comes first here because the card subtitle leaves it out.
        if (!a.IsVocals && !string.IsNullOrWhiteSpace(a.Tuning)) lines.Add(a.Tuning);
        if (a.HasTooltipDetail) lines.Add(a.TooltipDetail);

        var playing = new List<string>();
        if ((a.DdMax ?? 0) > 0) playing.Add($"DD {a.DdMax} levels");
        AddCount(playing, a.NoteCount, "notes");
        AddCount(playing, a.ChordCount, "chords");
        if (playing.Count > 0) lines.Add(string.Join(" · ", playing));

        var techniques = new List<string>();
        AddCount(techniques, a.BendCount, "bends");
        AddCount(techniques, a.SlideCount, "slides");
        AddCount(techniques, a.HopoCount, "HOPOs");
        AddCount(techniques, a.TapCount, "taps");
        AddCount(techniques, a.HarmonicCount, "harmonics");
        AddCount(techniques, a.PalmMuteCount, "palm mutes");
        if (techniques.Count > 0) lines.Add(string.Join(" · ", techniques));

        // Returning null rather than an empty string tells the view there is no tooltip.
        return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : null;
    }

    private static void AddCount(List<string> parts, int? count, string label)
    {
        // A null or zero count adds nothing. "N0" groups thousands with commas, so 1234 gives
        // "1,234".
        if (count is > 0) parts.Add(count.Value.ToString("N0", CultureInfo.InvariantCulture) + " " + label);
    }

    /// <summary>"80% · 12 plays · 2 months ago", with the unplayed case spelled out.</summary>
    public static string FormatStats(double? mastery, int playCount, DateTime? lastPlayed, DateTime now)
    {
        // This applies only when all three are empty. A mastery of exactly 0 with no plays still
        // counts as unplayed, but a recorded last-played date does not.
        if (playCount <= 0 && !(mastery is > 0) && lastPlayed is null) return "Not played yet";

        var parts = new List<string>(3);
        // A mastery of 0 still prints "0%" once any other history exists.
        if (mastery is { } m) parts.Add(Math.Round(Math.Clamp(m, 0, 1) * 100).ToString(CultureInfo.InvariantCulture) + "%");
        if (playCount > 0) parts.Add(playCount == 1 ? "1 play" : $"{playCount} plays");
        if (lastPlayed is { } when) parts.Add(RelativeTime(when, now));
        return string.Join(" · ", parts);
    }

    /// <summary>"today", "yesterday", "3 days ago", "8 months ago", "2 years ago" — coarse on purpose; this is a badge line, not a clock.</summary>
    public static string RelativeTime(DateTime when, DateTime now)
    {
        // Comparing dates instead of times means 23:59 yesterday against 00:01 now still reads
        // "yesterday". Future dates give negative days and fall into "today".
        var days = (int)Math.Floor((now.Date - when.Date).TotalDays);
        if (days <= 0) return "today";
        if (days == 1) return "yesterday";
        if (days < 30) return $"{days} days ago";

        // Months are 30-day blocks, so 59 days gives "1 month ago" and 360 days still gives "12
        // months" and reaches the year branch.
        var months = days / 30;
        if (months < 12) return months == 1 ? "1 month ago" : $"{months} months ago";

        // Days 360–729 divide to 0 or 1 years, and both print "1 year ago". 730 days gives "2
        // years ago".
        var years = days / 365;
        return years > 1 ? $"{years} years ago" : "1 year ago";
    }
}

public sealed record ArrangementDetailRow(string Label, string Value);
