using System;
using System.Threading;
using Avalonia.Controls;
using OBVERA.Core;
using OBVERA.Core.Logging;
using OBVERA.LocalTools;
using OBVERA.UserInterface;

namespace OBVERA.Plugins.Inbox;

/// <summary>
/// Watches the OBVERA downloads folder and repairs .psarc files as they land.
///
/// The whole workflow in one place: repair runs the sections whose presets
/// are switched on in its own section, optionally cleans play stats, then
/// runs the up-track repack.
///
/// The watcher runs only while this tab is open; watcher events arrive on
/// threadpool threads, so the view model is the single place that hops back
/// to the UI thread before touching anything. Reinstalling the charts this
/// repair produces is a later step, not this one.
/// </summary>
public class InboxPlugin : IToolPlugin
{
	private readonly InboxModel _model;
	private readonly InboxViewModel _viewModel;

	public InboxPlugin(ILogger? logger)
	{
		_model = new InboxModel();
		_viewModel = new InboxViewModel(_model, logger);
	}

	public string Title => "Download Repair";

	public string Description =>
		"Repair and CDLC-tune downloads the moment they land";

	/// <summary>
	/// Stretches the tile across all three columns of the tools page.
	/// </summary>
	public int PreferredColumnSpan => 3;

	public Control CreateView() => new InboxView(_viewModel);

	/// <summary>
	/// Anything still downloading (.crdownload) is picked up by the view
	/// model's periodic sweep once Chrome finishes.
	/// </summary>
	public void FilesDetected(string[] filePaths)
	{
		// Returns before any filtering or delay, so with the switch off nothing is handed to the
		// view model from this callback.
		if (!_viewModel.AutoRepair)
		{
			return;
		}

		foreach (string filePath in filePaths)
		{
			// Only finished .psarc names pass; partial downloads with another extension are
			// skipped here and left to the sweep.
			if (!filePath.EndsWith(".psarc", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			// Each matching file waits two seconds on the calling thread before it is handed over,
			// so a batch of n files blocks this callback for about 2n seconds.
			Thread.Sleep(2000);
			_viewModel.HandleNewFile(filePath);
		}
	}
}
