/*
 * Wraps one fetched announcement for display. The constructor cleans up the text fields and falls
 * back to the "info" style when the style is missing or not in the style table. It also resolves
 * the brushes and icon geometry once, so bindings only read finished values. Only the dismissed
 * flag can change, and changing it also notifies ListOpacity.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using OBVERA.LocalTools.Ignition;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalvoVo.ViewModels.Common;

/// <summary>
/// Display wrapper around a <see cref="ObveraAnnouncement"/>: carries the
/// client-side dismissed flag and pre-resolved colors.
/// </summary>
internal sealed partial class AnnouncementItem : ObservableObject
{
    /// <summary>
    /// Per-severity colors: (background, foreground, icon path data).
    /// </summary>
    private static readonly Dictionary<string, (string Background, string Foreground, string Icon)> Styles =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["info"] = ("#FF0284C7", "#FFFFFFFF",
                "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z"),
            ["success"] = ("#FF059669", "#FFFFFFFF",
                "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z"),
            ["warning"] = ("#FFFBBF24", "#FF1C1917",
                "M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z"),
            ["critical"] = ("#FFDC2626", "#FFFFFFFF",
                "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z"),
        };

    public AnnouncementItem(ObveraAnnouncement a, bool dismissed)
    {
        Id = a.Id;
        Title = a.Title;
        // Whitespace-only bodies become null so HasBody hides the body section; real bodies lose
        // their surrounding whitespace.
        Body = string.IsNullOrWhiteSpace(a.Body) ? null : a.Body.Trim();
        // The dictionary matches case-insensitively, but the stored value is lowercased so
        // IsCritical's exact comparison works: "CRITICAL" becomes "critical", while null or
        // "urgent" becomes "info".
        Style = Styles.ContainsKey(a.Style ?? "") ? a.Style!.ToLowerInvariant() : "info";
        LinkUrl = string.IsNullOrWhiteSpace(a.LinkUrl) ? null : a.LinkUrl;
        // A label exists only when there is a link; a blank label with a link becomes "Read more".
        LinkLabel = LinkUrl is null ? null : (string.IsNullOrWhiteSpace(a.LinkLabel) ? "Read more" : a.LinkLabel);
        // Shown in local time, and an empty string when there is no timestamp, so the binding
        // never sees null.
        PostedText = a.PostedAt?.ToLocalTime().ToString("MMM d, h:mm tt") ?? "";
        PostedAt = a.PostedAt;
        IsDismissed = dismissed;

        var (bg, fg, icon) = Styles[Style];
        Background = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(bg));
        Foreground = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(fg));
        Icon = StreamGeometry.Parse(icon);
    }

    public int Id { get; }

    public string Title { get; }

    public string? Body { get; }

    public string Style { get; }

    public string? LinkUrl { get; }

    public string? LinkLabel { get; }

    public string PostedText { get; }

    public bool HasBody => Body is not null;

    public bool HasLink => LinkUrl is not null;

    /// <summary>
    /// This works only because Style was lowercased in the constructor.
    /// </summary>
    public bool IsCritical => Style == "critical";

    public System.DateTimeOffset? PostedAt { get; init; }

    public IBrush Background { get; }

    public IBrush Foreground { get; }

    public Geometry Icon { get; }

    /// <summary>
    /// Whether the user has dismissed this one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ListOpacity))]
    private bool _isDismissed;

    /// <summary>
    /// Dismissed rows stay visible, just dimmed.
    /// </summary>
    public double ListOpacity => IsDismissed ? 0.6 : 1.0;
}
