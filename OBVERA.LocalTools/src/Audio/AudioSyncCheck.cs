using OBVERA.Core.Entities;
using OBVERA.Core.Interfaces;
using OBVERA.LocalTools.Analysis;
using OBVERA.LocalTools.PsarcTools;
using Microsoft.FSharp.Control;
using Rocksmith2014.Common;
using Rocksmith2014.PSARC;
using Rocksmith2014.SNG;

namespace OBVERA.LocalTools.Audio;

/// <summary>
/// Measures how much silence the audio opens with, next to the time of the chart's first note.
///
/// <see cref="Result.LeadingSilence"/> is how many seconds of silence the
/// extracted track opens with.
/// <see cref="Result.FirstNoteTime"/> is the time of the chart's earliest note.
/// </summary>
public class AudioSyncCheck
{
	private MusicExtractor _musicExtractor;
	private ILoggingService _logger;
	private readonly SongIssueDetector _detector;

	public AudioSyncCheck(MusicExtractor extractor, ILoggingService logger)
	{
		_musicExtractor = extractor;
		_logger = logger;
		_detector = new SongIssueDetector();
	}

	public async Task<Result?> MeasureAsync(Song song, CancellationToken ct = default)
	{
		if (!File.Exists(song.FilePath))
			return null;

		double? firstNote = await ReadFirstNoteTimeAsync(song.FilePath, ct);
		// This is checked before extraction so that only audio this call produced is deleted
		// afterwards.
		bool alreadyCached = _musicExtractor.HasCachedAudio(song);
		string? audioPath = await _musicExtractor.ExtractMusic(song);
		if (audioPath == null)
			return null;

		try
		{
			// The value 120 is passed as given to LeadingSilence.Measure.
			double? leading = await Task.Run(() => LeadingSilence.Measure(audioPath, 120), ct);
			if (leading == null)
				return null;

			return new Result(
				LeadingSilence: Math.Round(leading.Value, 3),
				FirstNoteTime: firstNote is null ? null : Math.Round(firstNote.Value, 3));
		}
		finally
		{
			// Audio that was cached earlier, or a path equal to the package itself, is kept;
			// otherwise the temporary extract is removed and the song's audio path is cleared.
			if (!alreadyCached && !string.Equals(audioPath, song.FilePath, StringComparison.OrdinalIgnoreCase))
			{
				// A failed delete is ignored so that cleanup never hides the measurement result.
				try { File.Delete(audioPath); } catch { }
				song.AudioFile = string.Empty;
			}
		}
	}

	public void Apply(Song song, Result result)
	{
		song.LeadingSilence = result.LeadingSilence;
		song.FirstNoteTime = result.FirstNoteTime;
		// The issues are recomputed from the new timing values, so they must be set before Detect
		// runs.
		_detector.Detect(song);
	}

	/// <summary>
	/// Reads the chart's first note without extracting the audio.
	/// </summary>
	internal async Task<double?> ReadFirstNoteTimeAsync(string psarcPath, CancellationToken ct)
	{
		try
		{
			Platform platform = PlatformModule.fromPackageFileName(psarcPath);
			await using PSARC psarc = PsarcFile.OpenRead(psarcPath);

			double? first = null;
			// The earliest note across all charts in the package is used; a package whose charts
			// have no notes gives null.
			foreach (string entry in EnumerationUtil.FilterFilesWithExtension(psarc.Manifest, "sng"))
			{
				ct.ThrowIfCancellationRequested();
				await using Stream data = await psarc.GetEntryStream(entry);
				SNG chart = await FSharpAsync.StartAsTask(SNGModule.fromStream(data, platform), null, ct);

				if (chart.Levels.Length == 0)
					continue;

				// Only the last level is read, taken here as the one holding the full note set.
				Note[] notes = chart.Levels[chart.Levels.Length - 1].Notes;
				if (notes.Length == 0)
					continue;

				float earliest = notes.Min(n => n.Time);
				if (first is null || earliest < first.Value)
					first = earliest;
			}

			return first;
		}
		catch (OperationCanceledException)
		{
			// Cancellation is rethrown so it isn't logged and turned into null like a read error.
			throw;
		}
		catch (Exception ex)
		{
			_logger.LogWarning($"Audio sync: couldn't read notes from {Path.GetFileName(psarcPath)}: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Leading silence runs from the start of the file to its first sample above
	/// the floor.
	/// </summary>
	/// <param name="FirstNoteTime">Null when the chart couldn't be read.</param>
	public readonly record struct Result(double LeadingSilence, double? FirstNoteTime);
}
