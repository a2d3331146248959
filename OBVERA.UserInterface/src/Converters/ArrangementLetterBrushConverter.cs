/*
 * Maps an arrangement letter string to a brush for bindings, either the solid part colour or a
 * faint background version of it. Convert picks the colour from the letter and passes it to
 * BrushFor, which builds each brush once per colour and mode and returns the cached instance after
 * that.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OBVERA.UserInterface.Converters;

/// <summary>
/// Tints an arrangement letter (L/R/B/V/other) to its part colour.
/// </summary>
public sealed class ArrangementLetterBrushConverter : IValueConverter
{
    /// <summary>
    /// One shared instance is enough, because the converter keeps no per-instance state.
    /// </summary>
    public static readonly ArrangementLetterBrushConverter Instance = new();

    private static readonly Color Lead = Color.Parse("#E5A93D");
    private static readonly Color Rhythm = Color.Parse("#34C77B");
    private static readonly Color Bass = Color.Parse("#56A8F5");
    private static readonly Color Vocals = Color.Parse("#A06BE8");
    private static readonly Color Unknown = Color.Parse("#99A5BE");

    /// <summary>
    /// Keyed by colour plus the background flag, so at most ten brushes ever exist: five colours
    /// times two modes.
    /// </summary>
    private static readonly Dictionary<(Color C, bool Bg), IBrush> Cache = [];

    // parameter="bg" gives the low-alpha chip background, otherwise the solid letter colour.
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not exactly one of the four uppercase letters falls to Unknown,
        // including null, lowercase letters and non-string values.
        var color = value as string switch
        {
            "L" => Lead,
            "R" => Rhythm,
            "B" => Bass,
            "V" => Vocals,
            _ => Unknown,
        };
        // Only the exact string "bg" selects the faint variant; any other parameter, null
        // included, gives the solid colour.
        return BrushFor(color, parameter as string == "bg");
    }

    private static IBrush BrushFor(Color color, bool faint)
    {
        // The lock guards the static dictionary, because Dictionary does not support concurrent
        // writes from several threads.
        lock (Cache)
        {
            if (!Cache.TryGetValue((color, faint), out var brush))
            {
                // Alpha 38 of 255 is about 15% opacity, so the chip keeps the part's hue while
                // staying faint.
                brush = new SolidColorBrush(
                    faint ? Color.FromArgb(38, color.R, color.G, color.B) : color);
                Cache[(color, faint)] = brush;
            }
            return brush;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
