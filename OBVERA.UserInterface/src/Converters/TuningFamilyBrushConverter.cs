/*
 * Maps a TuningFamily value to a solid or faint chip brush for bindings. Null, other types and
 * undefined enum values get a fallback grey. The colour choice and the brush caching both happen
 * inline in Convert, which creates each brush at most once per colour and mode and returns the
 * cached one after that.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using OBVERA.Core.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OBVERA.UserInterface.Converters;

/// <summary>
/// Tints a TuningFamily chip by family: blue Standard, peach Drop,
/// teal Alternate, lavender Custom.
/// </summary>
public sealed class TuningFamilyBrushConverter : IValueConverter
{
    /// <summary>
    /// One shared instance is enough, because the converter keeps no per-instance state.
    /// </summary>
    public static readonly TuningFamilyBrushConverter Instance = new();

    private static readonly Color Standard = Color.Parse("#AFC2D4");   // blue
    private static readonly Color Drop = Color.Parse("#F2A27A");       // peach
    private static readonly Color Alternate = Color.Parse("#5FD0BD");  // teal
    private static readonly Color Custom = Color.Parse("#D78BD4");     // lavender
    private static readonly Color Unknown = Color.Parse("#99A5BE");

    /// <summary>
    /// Keyed by colour plus the background flag, so at most ten brushes are ever created.
    /// </summary>
    private static readonly Dictionary<(Color C, bool Bg), IBrush> Cache = [];

    // parameter="bg" gives the low-alpha chip background, otherwise the solid hue.
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a TuningFamily, or a cast number outside the four named members,
        // maps to Unknown.
        var c = value is TuningFamily family ? family switch
        {
            TuningFamily.Standard => Standard,
            TuningFamily.Drop => Drop,
            TuningFamily.Alternate => Alternate,
            TuningFamily.Custom => Custom,
            _ => Unknown,
        } : Unknown;
        // Only the exact string "bg" gives the faint variant; null or any other parameter gives
        // the solid hue.
        var faint = parameter as string == "bg";
        // The lock guards the static dictionary, because Dictionary does not support concurrent
        // writes.
        lock (Cache)
        {
            if (!Cache.TryGetValue((c, faint), out var brush))
            {
                // Alpha 36 of 255, roughly 14% opacity, keeps the family hue while leaving the
                // chip faint.
                brush = new SolidColorBrush(faint ? Color.FromArgb(36, c.R, c.G, c.B) : c);
                Cache[(c, faint)] = brush;
            }
            return brush;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
