/*
 * Turns Ignition catalog, match and account items into display rows for the Ignition page.
 * IgnitionFormat holds the shared text, chip and tile rules, so the rows format versions, ages,
 * initials and match confidence the same way. Most row properties are computed from the wrapped
 * item on each read. UpdateRow and MatchedRow fix their chip when they are built, and UpdateRow
 * also fixes its age text then. IgnitionTab is an observable tab header whose formatted count
 * follows its Count property.
 */
using System.Linq;
using Avalonia.Media;
using OBVERA.LocalTools.Ignition;

namespace OBVERA.Plugins.Ignition;

/// <summary>Display formatting shared by the Ignition rows.</summary>
internal static class IgnitionFormat
{
    /// <summary>
    /// TileColor indexes this array by the seed cast to uint modulo the length, so a negative seed
    /// still lands in range: -1 becomes 4294967295, which leaves index 3. The same ID always gets
    /// the same entry.
    /// </summary>
    private static readonly string[] TileColors = new[] { "#FF5B2E3A", "#FF3E4E7A", "#FF2E5D6B", "#FF6B4E2E", "#FF4A6B2E", "#FF6B2E5E", "#FF2E6B55" };

    /// <summary>Version strings are inconsistent ("3.07", "v1.1.9a"); show them once.</summary>
    public static string Version(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
            return "-";

        v = v.Trim();
        // "3.07" becomes "v3.07", " V2 " becomes "V2", and null or blank becomes "-".
        return v.StartsWith('v') || v.StartsWith('V') ? v : $"v{v}";
    }

    public static string Ago(DateTimeOffset? when, DateTimeOffset now)
    {
        if (when is null)
            return string.Empty;

        // A time in the future gives a negative span and falls into "just now"; a null time gives
        // empty text.
        var span = now - when.Value;

        // Each band truncates: 90 minutes is "1 hour ago", 8 days is "1 week ago", 30 days is "4
        // weeks ago" and 45 days is "1 month ago".
        return span < TimeSpan.FromMinutes(1) ? "just now"
             : span < TimeSpan.FromHours(1)   ? Plural((int)span.TotalMinutes, "minute")
             : span < TimeSpan.FromDays(1)    ? Plural((int)span.TotalHours, "hour")
             : span < TimeSpan.FromDays(7)    ? Plural((int)span.TotalDays, "day")
             : span < TimeSpan.FromDays(31)   ? Plural((int)(span.TotalDays / 7), "week")
             : span < TimeSpan.FromDays(365)  ? Plural((int)(span.TotalDays / 30), "month")
             :                                  Plural((int)(span.TotalDays / 365), "year");
    }

    private static string Plural(int n, string unit)
    {
        // Counts below 1 are shown as 1, and only a count of exactly 1 drops the plural s.
        n = Math.Max(1, n);
        return $"{n} {unit}{(n == 1 ? "" : "s")} ago";
    }

    public static string Initials(string title)
    {
        // Only the first letter or digit is kept, upper-cased: "(hello)" gives "H", and a title
        // with none gives "?".
        var letters = title.Where(char.IsLetterOrDigit).Take(1).Select(char.ToUpperInvariant).ToArray();
        return letters.Length == 0 ? "?" : new string(letters);
    }

    /// <summary>The tile behind a song's initials.</summary>
    public static string TileColor(int seed)
        => TileColors[(uint)seed % TileColors.Length];

    /// <summary>
    /// The same tile, as a brush.
    /// </summary>
    public static IBrush TileBrush(int seed)
        => Brush.Parse(TileColor(seed));

    /// <summary>
    /// A confidence under 100 is a guess - a fuzzy title/artist match - and is
    /// the one thing a person should double-check, so it gets flagged however it
    /// got there, rounding included.
    /// </summary>
    public static MatchChipKind Chip(CatalogMatchMethod method, int confidence)
        => method switch
           {
               CatalogMatchMethod.None => MatchChipKind.None,
               CatalogMatchMethod.Id => MatchChipKind.Id,
               _ when confidence < 100 => MatchChipKind.Fuzzy,
               CatalogMatchMethod.Exact => MatchChipKind.Exact,
               _ => MatchChipKind.Fuzzy
           };

    /// <summary>What the chip says, including how sure a name match was.</summary>
    public static string ChipText(CatalogMatchMethod method, int confidence)
        => Chip(method, confidence) switch
           {
               MatchChipKind.Id => "By ID",
               MatchChipKind.Exact => "Exact",
               MatchChipKind.Fuzzy => $"{(method == CatalogMatchMethod.Exact ? "Exact" : "Fuzzy")} {confidence}% · confirm",
               _ => "Not in library"
           };

    /// <summary>
    /// The local version to compare with Ignition's: the version text, else the
    /// numeric version, else the recorded Ignition version.
    /// </summary>
    public static string LocalVersion(Core.Entities.Song song)
        => Version(!string.IsNullOrWhiteSpace(song.VersionText)
                       ? song.VersionText
                       : (song.Version?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? song.IgnitionVersion));
}

internal sealed class UpdateRow
{
    /// <summary>
    /// Chip, ChipText and UpdatedAgo are computed once from the item and the given now, so the age
    /// text stays as it was at construction. The other properties read the item each time.
    /// </summary>
    public UpdateRow(IgnitionUpdateItem item, DateTimeOffset now)
    {
        Item = item;
        // Arm order decides the chip. None and Id win whatever the confidence. An Exact match
        // under 100, say 99, becomes Fuzzy and reads "Exact 99% · confirm". Any other method is
        // Fuzzy even at 100.
        Chip = IgnitionFormat.Chip(item.Method, item.Confidence);
        ChipText = IgnitionFormat.ChipText(item.Method, item.Confidence);
        UpdatedAgo = IgnitionFormat.Ago(item.LastUpdated, now);
    }

    public IgnitionUpdateItem Item { get; }
    public string Title => Item.Title;
    public string Artist => Item.Artist;
    public string Initials => IgnitionFormat.Initials(Item.Title);
    public IBrush TileBrush => IgnitionFormat.TileBrush(Item.IgnitionId);

    public string YouHave => IgnitionFormat.Version(Item.LocalVersion);
    public string OnIgnition => IgnitionFormat.Version(Item.LatestVersion);

    public string UpdatedAgo { get; }
    public string Charter => Item.Charter ?? "";
    public MatchChipKind Chip { get; }
    public string ChipText { get; }

    public bool IsById => Chip == MatchChipKind.Id;
    public bool IsExact => Chip == MatchChipKind.Exact;
    public bool IsFuzzy => Chip == MatchChipKind.Fuzzy;
    /// <summary>
    /// Confirming needs a fuzzy chip and a local song to confirm against.
    /// </summary>
    public bool CanConfirm => IsFuzzy && Item.Song is not null;
    /// <summary>
    /// Without a local song FilePath is null and YourCharterText is empty. With a song but a blank
    /// PackageAuthor, YourCharterText reads "Yours: no charter name".
    /// </summary>
    public bool HasSong => Item.Song is not null;

    public string? FilePath => Item.Song?.FilePath;

    // Our charter, to compare with Ignition's.
    public string YourCharterText
        => !string.IsNullOrWhiteSpace(Item.Song?.PackageAuthor)
               ? $"Yours: {Item.Song.PackageAuthor.Trim()}"
               : Item.Song is not null ? "Yours: no charter name" : "";
}

internal sealed class RemoteRow
{
    public RemoteRow(IgnitionRemoteItem item) => Item = item;

    public IgnitionRemoteItem Item { get; }
    public string Title => Item.Title;
    public string Artist => Item.Artist;
    public string Album => Item.Album ?? "";
    public string Charter => Item.Charter ?? "";
    public string Version => IgnitionFormat.Version(Item.Version);
    public string Initials => IgnitionFormat.Initials(Item.Title);
    public IBrush TileBrush => IgnitionFormat.TileBrush(Item.IgnitionId);

    /// <summary>Already in the library.</summary>
    public bool InLibrary => Item.InLibrary;

    /// <summary>
    /// The patterns are checked in order, so an item that is both saved and loved gets the combined
    /// text; neither gives an empty string.
    /// </summary>
    public string ListText => Item is { IsSaved: true, IsLoved: true } ? "Saved, loved"
                            : Item is { IsSaved: true } ? "Saved"
                            : Item is { IsLoved: true } ? "Loved"
                            : "";

    /// <summary>Why it's in the list, comma-separated.</summary>
    public string Reasons => string.Join(", ", Item.Reasons);
    /// <summary>
    /// A null score shows empty. Otherwise it shows up to two decimals in invariant culture, so
    /// 3.456 reads "3.46" and 4 reads "4".
    /// </summary>
    public string Score => Item.Score is { } s ? s.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
}

internal sealed class LocalRow
{
    public LocalRow(Core.Entities.Song song) => Song = song;

    /// <summary>
    /// Version falls back from VersionText to the numeric version formatted "0.##", so 1.5 shows as
    /// "v1.5" and 2 as "v2", and then to the recorded Ignition version.
    /// </summary>
    public Core.Entities.Song Song { get; }
    public string Title => Song.Title.Value;
    public string Artist => Song.ArtistName.Value;
    public string? Charter => Song.PackageAuthor;

    /// <summary>What the library would compare to Ignition's version - a string where it has one.</summary>
    public string Version => IgnitionFormat.LocalVersion(Song);
    public string FileName => Song.FileName;
}

internal sealed class MatchedRow
{
    /// <summary>
    /// Chip and ChipText are fixed when the row is built, from the match's method and confidence.
    /// </summary>
    public MatchedRow(CatalogMatch match)
    {
        Match = match;
        Chip = IgnitionFormat.Chip(match.Method, match.Confidence);
        ChipText = IgnitionFormat.ChipText(match.Method, match.Confidence);
    }

    public CatalogMatch Match { get; }

    public string Title => Match.Song.Title.Value;
    public string Artist => Match.Song.ArtistName.Value;

    /// <summary>Ignition's own artist and title, when the match has a catalog entry.</summary>
    public string IgnitionTitle => Match.Entry is { } e ? $"{e.Artist} - {e.Title}" : "";

    public string Charter => Match.Charter ?? "";
    public string YouHave => IgnitionFormat.Version(Match.LocalVersion);
    public string OnIgnition => IgnitionFormat.Version(Match.LatestVersion);

    public MatchChipKind Chip { get; }
    public string ChipText { get; }

    public bool IsById => Chip == MatchChipKind.Id;
    public bool IsExact => Chip == MatchChipKind.Exact;
    public bool IsFuzzy => Chip == MatchChipKind.Fuzzy;

    /// <summary>
    /// A match without a catalog ID gives an empty URL rather than a link.
    /// </summary>
    public string Url => Match.CatalogId is { } id ? IgnitionLibraryService.CdlcUrl(id) : "";
}

/// <summary>
/// An Ignition version the library ignores.
/// </summary>
internal sealed record IgnoredRow(int IgnitionId, string Version, string Name)
{
    /// <summary>The version as it is shown.</summary>
    public string VersionText => IgnitionFormat.Version(Version);
}

internal sealed partial class IgnitionTab : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string? Label { get; }

    public IgnitionTab(int index, string label)
    {
        Index = index;
        Label = label;
    }

    public int Index { get; }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial int Count { get; set; }

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// N0 uses the current culture's group separator, so 1234 reads "1,234" under en-US.
    /// </summary>
    public string CountText => Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// CountText is computed, so it needs its own notification here; without it a bound view would
    /// keep showing the old count text.
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(CountText));
}
