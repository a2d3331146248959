using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Globalization;
using Avalonia.Data.Converters;
using System.Runtime.InteropServices;
using System.Threading;
using OBVERA.Core.Entities;

namespace OBVERA.Plugins.SongManager;

/// <summary>
/// At most one scan at a time; changes that arrive mid-scan queue one rerun that starts
/// the moment it ends.
/// </summary>
internal sealed class ScanGate
{
	private readonly Lock _lock = new();
	private bool _running;
	private bool _queued;
	private bool _queuedFull;

	public bool IsRunning
	{
		get { using (_lock.EnterScope()) return _running; }
	}

	/// <summary>True while a rerun waits for the running scan to end.</summary>
	public bool RerunQueued
	{
		get { using (_lock.EnterScope()) return _queued; }
	}

	/// <summary>True when the caller should scan; false when one is running and a rerun was queued.</summary>
	public bool TryBegin(bool fullRescan)
	{
		using (_lock.EnterScope())
		{
			if (!_running)
			{
				_running = true;
				return true;
			}

			// Any number of mid-scan requests fold into one rerun; it is full if any of them asked
			// for a full rescan.
			_queued = true;
			_queuedFull |= fullRescan;
			return false;
		}
	}

	/// <summary>Ends the running scan; <c>Rerun</c> when one was queued, with its mode.</summary>
	public (bool Rerun, bool FullRescan) End()
	{
		using (_lock.EnterScope())
		{
			// The running flag clears under the same lock that hands out the queued rerun, so a
			// TryBegin in between cannot start a second scan beside the caller's rerun.
			_running = false;
			if (!_queued)
			{
				return (false, false);
			}

			// The queue is cleared as it is handed back, so each queued request leads to at most
			// one rerun.
			bool full = _queuedFull;
			_queued = false;
			_queuedFull = false;
			return (true, full);
		}
	}
}

/// <summary>
/// Coalesces bursts of trigger calls into one firing after a quiet period, re-arming on
/// every call. Runs on the thread pool after the delay; the owner moves it to wherever its
/// work wants to run. <c>TimeProvider</c> keeps the timing testable on manual time.
/// </summary>
internal sealed class Debouncer
{
	private readonly Lock _lock = new();
	private readonly Action _action;
	private readonly TimeProvider _time;
	private CancellationTokenSource? _pending;

	public Debouncer(TimeSpan delay, Action action, TimeProvider? time = null)
	{
		_action = action;
		_time = time ?? TimeProvider.System;
		Delay = delay;
	}

	public TimeSpan Delay { get; }

	/// <summary>Cancels any pending firing and arms a new one.</summary>
	public void Trigger()
	{
		CancellationTokenSource cts;
		using (_lock.EnterScope())
		{
			// Cancelling the old source makes its pending delay end with
			// OperationCanceledException, so only the newest arm can reach the action.
			_pending?.Cancel();
			_pending?.Dispose();
			cts = _pending = new CancellationTokenSource();
		}

		// Deliberately not awaited: Trigger returns at once and the firing runs later on the
		// thread pool.
		FireAfterDelayAsync(cts);
	}

	private async Task FireAfterDelayAsync(CancellationTokenSource cts)
	{
		try
		{
			await Task.Delay(Delay, _time, cts.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return; // Superseded by a later Trigger.
		}
		catch (ObjectDisposedException)
		{
			return; // Superseded and disposed while the delay was arming.
		}

		using (_lock.EnterScope())
		{
			// A Trigger can replace the source after the delay finished but before this lock; the
			// reference check stops a superseded arm from firing.
			if (!ReferenceEquals(_pending, cts))
			{
				return; // Cancelled between the delay and this lock; the new arm owns the source.
			}

			_pending = null;
		}

		// The source is disposed outside the lock because nothing else references it once _pending
		// is cleared.
		cts.Dispose();
		// The action runs on a pool thread; exceptions from it are not caught here.
		_action();
	}
}

/// <summary>
/// A song's cells, precomputed as row data so the grid refreshes from one immutable
/// record. Stars are per-star brushes, and the status chip is blank for an unflagged song.
/// </summary>
internal sealed class SongRowInfo
{
	public required Song Song { get; init; }

	public bool HasStats { get; init; }

	public bool NoStats => !HasStats;

	public string MasteryText { get; init; } = string.Empty;

	public ITransform? MasteryScale { get; init; }

	public IBrush? MasteryBrush { get; init; }

	public string PlaysText { get; init; } = string.Empty;

	public string LastPlayedText { get; init; } = string.Empty;

	public string? LastPlayedTip { get; init; }

	public int Rating { get; init; }

	public string RatingTip { get; init; } = string.Empty;

	public IBrush? Star1 { get; init; }

	public IBrush? Star2 { get; init; }

	public IBrush? Star3 { get; init; }

	public IBrush? Star4 { get; init; }

	public IBrush? Star5 { get; init; }

	public IReadOnlyList<string> Tags { get; init; } = [];

	public bool HasStatus { get; init; }

	public string StatusText { get; init; } = string.Empty;

	public IReadOnlyList<StatusChip> StatusChips { get; init; } = [];

	public string? StatusTip { get; init; }

	public IBrush? StatusBackground { get; init; }

	public IBrush? StatusForeground { get; init; }

	public string PlayCountText { get; init; } = string.Empty;

	public string UpdateText { get; init; } = string.Empty;

	/// <summary>
	/// Builds one row's cells. The status chip is the first of the row's chips, so the
	/// sortable Status column and the chip cannot disagree.
	/// </summary>
	public static SongRowInfo From(Song song)
	{
		List<StatusChip> chips = [.. SongRowFormat.Chips(song).Select(StatusChip.From)];
		// With no chips the row has no status, and every status field stays blank or null.
		StatusChip? chip = chips.Count > 0 ? chips[0] : null;
		// A missing mastery counts as 0 for the bar. Values clamp to 0..1, so 1.3 draws as a full
		// bar and 0.95 gets the Success brush.
		double fraction = Math.Clamp(song.MasteryPeak ?? 0, 0, 1);
		// Rating clamps to 0..5; for example 3 lights stars 1 to 3 and dims 4 and 5.
		int rating = Math.Clamp(song.Rating, 0, 5);

		// The null-forgiving operator hides a null Tokens.Get result when no application or theme
		// brush exists.
		IBrush Star(int n) => Tokens.Get(n <= rating ? "Warning" : "BorderStrong")!;

		return new SongRowInfo
		{
			Song = song,
			HasStats = song.HasPlayStats,
			MasteryText = !song.MasteryPeak.HasValue ? "-" : SongRowFormat.MasteryText(song.MasteryPeak),
			PlaysText = SongRowFormat.PlaysText(song.PlayCount),
			MasteryScale = new ScaleTransform(fraction, 1),
			MasteryBrush = Tokens.Get(fraction >= 0.9 ? "Success" : "Accent"),
			LastPlayedText = SongRowFormat.RelativeTime(song.LastPlayed, DateTime.Now),
			LastPlayedTip = song.LastPlayed?.ToString("f", CultureInfo.CurrentCulture),
			Rating = rating,
			Star1 = Star(1),
			Star2 = Star(2),
			Star3 = Star(3),
			Star4 = Star(4),
			Star5 = Star(5),
			RatingTip = rating == 0
				? "Not rated. Click a star, or press Alt+1 to Alt+5."
				: $"{rating} of 5 stars. Click the same star, or press Alt+0, to clear.",
			Tags = song.TagNames,

			HasStatus = chip != null,
			StatusChips = chips,
			PlayCountText = song.PlayCount > 0 ? song.PlayCount.ToString("N0", CultureInfo.CurrentCulture) : string.Empty,
			UpdateText = SongColumns.UpdateText(song),
			StatusText = chip?.Label ?? string.Empty,
			StatusTip = chip?.Tip,
			StatusBackground = chip?.Background,
			StatusForeground = chip?.Foreground,
		};
	}
}

/// <summary>
/// One status flag as the cells and chips draw it: the label, the tip, and the token
/// pair, with both brushes resolved once when the row builds rather than made per draw.
/// </summary>
internal sealed class StatusChip
{
	public required SongStatusKind Kind { get; init; }

	public required string Label { get; init; }

	public string? Tip { get; init; }

	public IBrush? Background { get; init; }

	public IBrush? Foreground { get; init; }

	public static StatusChip From(SongStatus status)
	{
		(string? soft, string? ink) = status.Tone switch
		{
			StatusTone.Accent => ("AccentSoft", "AccentText"),
			StatusTone.Warning => ("WarningSoft", "Warning"),
			StatusTone.Danger => ("DangerSoft", "Danger"),
			StatusTone.Success => ("SuccessSoft", "Success"),
			_ => ((string?)null, (string?)null)
		};

		return new StatusChip
		{
			Kind = status.Kind,
			Label = status.Label,
			Tip = string.IsNullOrEmpty(status.Tooltip) ? null : status.Tooltip,
			Background = soft == null ? null : Tokens.Get(soft),
			Foreground = ink == null ? null : Tokens.Get(ink),
		};
	}
}

/// <summary>
/// Builds the row cells from the first bound value when it is a song; null otherwise.
/// </summary>
internal sealed class SongRowInfoConverter : IMultiValueConverter
{
	public static readonly SongRowInfoConverter Instance = new();

	public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
		values.Count > 0 && values[0] is Song song ? SongRowInfo.From(song) : null;
}
