using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using OBVERA.Core;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;
using OBVERA.LocalTools;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// Per-cell values for a song, picked by the converter parameter: the title's initials,
/// the artist's art background, and the tuning brushes and tip.
/// </summary>
internal sealed class SongCellConverter : IValueConverter
{
	public static readonly SongCellConverter Instance = new();

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is not Song song)
		{
			return null;
		}

		return (parameter as string) switch
		{
			"Initials" => SongRowFormat.Initials(song.Title?.Value),
			"ArtBackground" => Brush.Parse(SongRowFormat.ArtColor(song.ArtistName?.Value)),
			"TuningBackground" => Tokens.Get(TuningKey(song.TuningFamily) + "Soft", "SurfaceRaised"),
			"TuningForeground" => Tokens.Get(TuningKey(song.TuningFamily), "TextMuted"),
			"TuningTip" => TuningTip(song),
			_ => null
		};
	}

	/// <summary>Brush-key root for a tuning family.</summary>
	private static string TuningKey(TuningFamily family) => family switch
	{
		TuningFamily.Standard => "TuningStandard",
		TuningFamily.Drop => "TuningDrop",
		TuningFamily.Alternate => "TuningAlternate",
		TuningFamily.Custom => "TuningCustom",
		_ => "Unknown"
	};

	/// <summary>The raw 1D string over the family's readable name, when there is one.</summary>
	private static string? TuningTip(Song song)
	{
		string family = TuningCategory.FamilyDisplayName(song.TuningFamily);
		// When no raw tuning string exists, the tip is just the family name; otherwise it is the
		// raw string on one line and the family name below.
		return string.IsNullOrEmpty(song.Tunings1D) ? family : $"{song.Tunings1D}\n{family}";
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}

/// <summary>Looks up a theme brush by key, then by the fallback key; null when neither is a brush.</summary>
internal static class Tokens
{
	public static IBrush? Get(string key, string? fallbackKey = null)
	{
		// Without a running application, for example in tests, every lookup returns null.
		if (Application.Current is not { } app)
		{
			return null;
		}

		// Lookups use the current theme variant, so brushes resolve at call time and cached rows
		// keep whichever variant was active when they were built.
		if (app.TryGetResource(key, app.ActualThemeVariant, out object? value) && value is IBrush brush)
		{
			return brush;
		}

		return fallbackKey != null && app.TryGetResource(fallbackKey, app.ActualThemeVariant, out value)
			&& value is IBrush fallback ? fallback : null;
	}
}

/// <summary>
/// Compares a value's <c>ToString()</c> to the converter parameter, both may be null;
/// converting back is not supported.
/// </summary>
internal sealed class EqualsConverter : IValueConverter
{
	public static readonly EqualsConverter Instance = new();

	/// <summary>
	/// Ordinal comparison: "1" and 1 match, but "true" does not match "True". Two nulls compare
	/// equal.
	/// </summary>
	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
		string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);

	public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
