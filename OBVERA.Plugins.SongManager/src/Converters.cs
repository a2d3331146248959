/*
 * Two one-way Avalonia converters for the song list, each used through its static Instance. One
 * maps an arrangement to a badge brush from its badge letter and whether it is an alternate. The
 * other turns a comma-separated list of issue names into display titles from the issue catalog.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Media;
using OBVERA.Core.Entities;
using OBVERA.Core.Utils;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// Picks a badge brush for an arrangement from its <c>BadgeLetter</c>;
/// <c>parameter</c> picks which of the badge's brushes (bg/fg/ring) the letter resolves to.
/// </summary>
internal class ArrangementBadgeBrushConverter : IValueConverter
{
	public static readonly ArrangementBadgeBrushConverter Instance = new();

	/// <summary>
	/// Used only as the text colour on a filled, non-alternate badge.
	/// </summary>
	private static readonly IBrush Dark = new SolidColorBrush(Color.Parse("#FF1B2733"));
	private static readonly IBrush Lead = new SolidColorBrush(Color.Parse("#FFE5A93D"));
	private static readonly IBrush Rhythm = new SolidColorBrush(Color.Parse("#FF34C77B"));
	private static readonly IBrush Bass = new SolidColorBrush(Color.Parse("#FF56A8F5"));
	private static readonly IBrush Vocals = new SolidColorBrush(Color.Parse("#FFA06BE8"));
	private static readonly IBrush Unknown = new SolidColorBrush(Color.Parse("#FF99A5BE"));

	public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		// Any value that is not an arrangement, null included, draws nothing instead of throwing.
		if (value is not Arrangement arrangement)
		{
			return Brushes.Transparent;
		}

		IBrush role = arrangement.BadgeLetter switch
		{
			"L" => Lead,
			"R" => Rhythm,
			"B" => Bass,
			"V" => Vocals,
			_ => Unknown
		};

		// For a lead arrangement that is not an alternate: bg is Lead, fg is Dark and ring is
		// transparent, giving a filled badge. For an alternate one: bg is transparent and fg and
		// ring are Lead, giving an outline. Any other parameter gets the role brush.
		return (parameter as string) switch
		{
			"bg" => arrangement.IsAlternate ? Brushes.Transparent : role,
			"fg" => arrangement.IsAlternate ? role : Dark,
			"ring" => arrangement.IsAlternate ? role : Brushes.Transparent,
			_ => role
		};
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		=> throw new NotSupportedException();
}

/// <summary>
/// Renders a comma-separated issue-name list as display titles; unknown names stay as they are.
/// </summary>
internal class IssueTitlesConverter : IValueConverter
{
	public static readonly IssueTitlesConverter Instance = new();

	public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
	{
		// Values that are not strings pass through unchanged.
		return value is string summary ? ToTitles(summary) : value;
	}

	internal static string? ToTitles(string summary)
	{
		// Blank or whitespace-only input comes back as it is, not joined to an empty string.
		if (string.IsNullOrWhiteSpace(summary))
		{
			return summary;
		}

		// A numeric string also parses as an enum value, so IsKnown decides whether the catalog
		// has a title; anything else keeps its trimmed name.
		IEnumerable<string> titles = from name in summary.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
									 select Enum.TryParse(name, out SongIssueType issue) && SongIssueCatalog.IsKnown(issue) ? SongIssueCatalog.Get(issue).Title : name;
		return string.Join(", ", titles);
	}

	public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
		=> throw new NotSupportedException();
}
