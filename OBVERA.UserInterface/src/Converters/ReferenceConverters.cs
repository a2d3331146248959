/*
 * Holds three small one-way converters: a non-zero test for numbers, a lookup from an enum value
 * to its description text, and a mapping from issue severity to a fixed brush. None of them
 * converts back, and each ConvertBack throws NotSupportedException.
 */
using OBVERA.Core.Entities;
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace OBVERA.UserInterface.Converters;

public class NonZeroConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only boxed int, long, double and float are recognised, so short, decimal and null all
        // give false. A NaN double counts as non-zero.
        return value switch
        {
            int i => i != 0,
            long l => l != 0,
            double d => d != 0.0,
            float f => f != 0.0f,
            _ => false
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class EnumDescriptionConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is Enum enumValue)
        {
            // Looks up the field named after the value. A combined flags value or an undefined
            // number has no such field, so GetField returns null and the code falls through to
            // plain ToString text.
            var field = enumValue.GetType().GetField(enumValue.ToString());
            if (field != null)
            {
                var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
                // Only the first Description attribute is used. Without one, the member name is
                // shown.
                return attributes.Length > 0 ? attributes[0].Description : enumValue.ToString();
            }
        }
        // Non-enum values pass through as their ToString text, and null becomes an empty string,
        // so the binding does not receive null.
        return value?.ToString() ?? string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class IssueSeverityToBrushConverter : IValueConverter
{
    /// <summary>
    /// The brushes are static, so every instance of this converter shares them.
    /// </summary>
    private static readonly IBrush Error = new SolidColorBrush(Color.Parse("#FFE05252"));
    private static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#FFE8A040"));
    private static readonly IBrush Info = new SolidColorBrush(Color.Parse("#FF7EAED9"));
    private static readonly IBrush None = new SolidColorBrush(Color.Parse("#FF9E9E9E"));

    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Any value that is not one of the three severities, null included, gets the grey None
        // brush.
        return value switch
        {
            SongIssueSeverity.Error => Error,
            SongIssueSeverity.Warning => Warning,
            SongIssueSeverity.Info => Info,
            _ => None
        };
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
