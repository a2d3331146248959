using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace OBVERA.UserInterface.Converters;

/// <summary>
/// Colours one star of a rating bar. The star's threshold comes from the converter
/// parameter; the star is lit when the rating reaches it. A threshold of zero or less
/// never lights the star.
/// </summary>
public sealed class RatingStarBrushConverter : IValueConverter
{
    public static readonly RatingStarBrushConverter Instance = new();

    private static readonly IBrush On = new SolidColorBrush(Color.Parse("#F0C05A"));
    private static readonly IBrush Off = new SolidColorBrush(Color.Parse("#3D5871"));

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-int ratings, including null, count as zero, so every star is off.
        var rating = value is int n ? n : 0;
        // The parameter may arrive as an int or as a numeric string; anything else
        // counts as a threshold of zero, so the star stays off.
        var threshold = parameter switch
        {
            int n2 => n2,
            string s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n3) => n3,
            _ => 0,
        };

        // For example, rating 3 lights the stars with thresholds 1, 2 and 3 and leaves 4 and 5
        // off.
        return threshold > 0 && rating >= threshold ? On : Off;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
