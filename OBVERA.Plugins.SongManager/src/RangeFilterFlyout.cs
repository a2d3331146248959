using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.DataGridFiltering;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// A From–To popover for one range column, as a text pair.
/// Either box may stay empty, for an open-ended range.
/// </summary>
internal sealed class RangeFilterFlyout : Flyout
{
	private readonly IFilteringModel _model;
	private readonly DataGridColumn _column;
	private readonly string _header;
	private readonly RangeColumn _range;
	private readonly TextBox _from;
	private readonly TextBox _to;

	private readonly TextBlock _error;

	public RangeFilterFlyout(IFilteringModel model, DataGridColumn column, string header, RangeColumn range)
	{
		_model = model;
		_column = column;
		_header = header;
		_range = range;

		_from = new TextBox { Width = 90, PlaceholderText = $"From ({range.Hint})" };
		_to = new TextBox { Width = 90, PlaceholderText = "To" };
		// The hint's "e.g. " prefix is dropped so the message reads as a plain example.
		_error = new TextBlock { Text = $"Couldn't read that. Use a number like {range.Hint.Replace("e.g. ", "")}.",
			FontSize = 11, IsVisible = false };

		var apply = new Button { Content = "Apply", IsDefault = true };
		var clear = new Button { Content = "Clear" };
		apply.Click += (_, _) => Apply();
		// Clearing runs through Apply with both boxes empty, which removes the filter and closes
		// the flyout.
		clear.Click += (_, _) =>
		{
			_from.Text = "";
			_to.Text = "";
			Apply();
		};

		var panel = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(4) };
		panel.Children.Add(new TextBlock { Text = $"{header} from - to (leave one empty for open-ended)",
			FontSize = 12 });
		panel.Children.Add(new StackPanel
		{
			Orientation = Orientation.Horizontal, Spacing = 6,
			Children =
			{
				_from,
				new TextBlock { Text = "to", VerticalAlignment = VerticalAlignment.Center },
				_to,
			},
		});
		panel.Children.Add(_error);
		panel.Children.Add(new StackPanel
		{
			Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right,
			Children = { clear, apply },
		});
		Content = panel;

		// Reread the state each time it opens.
		Opening += (_, _) => ShowCurrent();
	}

	/// <summary>Show the current range in the boxes, whatever the grid holds for this column.</summary>
	private void ShowCurrent()
	{
		// Matched by the column object itself, so a filter set from elsewhere on this column still
		// shows here.
		var descriptor = _model.Descriptors.FirstOrDefault(d => Equals(d.ColumnId, _column));
		var (lo, hi) = SongGridFilters.RangeOf(descriptor);
		_from.Text = lo is { } l ? _range.Format(l) : "";
		_to.Text = hi is { } h ? _range.Format(h) : "";
		// Each opening starts without the error from a previous failed apply.
		_error.IsVisible = false;
	}

	/// <summary>Push the boxes into the grid's filter. Returns false, and says so, on junk.</summary>
	internal bool Apply()
	{
		int? from = null, to = null;
		// Empty or whitespace text leaves that end open instead of counting as unreadable.
		if (!string.IsNullOrWhiteSpace(_from.Text))
		{
			// A box that doesn't parse stops the whole apply, so a good value in the other box is
			// not pushed either and the flyout stays open.
			if ((from = _range.Parse(_from.Text)) is null) { _error.IsVisible = true; return false; }
		}
		if (!string.IsNullOrWhiteSpace(_to.Text))
		{
			if ((to = _range.Parse(_to.Text)) is null) { _error.IsVisible = true; return false; }
		}

		// A null descriptor means neither end is set, so the column's filter is removed rather
		// than stored as an empty range.
		var descriptor = SongGridFilters.RangeDescriptor(_column, _header, from, to);
		if (descriptor is not null) _model.SetOrUpdate(descriptor);
		else _model.Remove(_column);
		Hide();
		return true;
	}

	/// <summary>Pre-load the two boxes.</summary>
	internal void SetText(string from, string to)
	{
		_from.Text = from;
		_to.Text = to;
	}
}
