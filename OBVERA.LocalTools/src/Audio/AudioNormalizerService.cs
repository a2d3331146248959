using OBVERA.Core.Entities;
using OBVERA.Core.Exceptions;
using OBVERA.Core.Interfaces;
using OBVERA.Core.Utils;
using OBVERA.LocalTools.FileOperations;
using OBVERA.LocalTools.PsarcTools;
using Microsoft.Extensions.Logging;
using Rocksmith2014.Common.Manifest;
using Rocksmith2014.Essentials;
using Rocksmith2014.PSARC;
using Rocksmith2014.XML;

namespace OBVERA.LocalTools.Audio;

/// <summary>
/// Service for normalizing audio volume of songs using LUFS (Loudness Units relative to Full Scale)
/// measurement and PSARC manifest modification.
/// </summary>
public class AudioNormalizerService
{
	/// <summary>
	/// Supplies the current game-process state. Overridable for tests.
	/// Default: <see cref="ProcessHelper.IsRocksmithRunning"/>.
	/// </summary>
	internal Func<bool> IsGameRunning { get; set; } = ProcessHelper.IsRocksmithRunning;

	private readonly ILoggingService _logger;
	private readonly MusicExtractor _musicExtractor;
	private readonly PsarcExplorer _psarcExplorer;

	public AudioNormalizerService(
		ILoggingService logger,
		MusicExtractor musicExtractor,
		PsarcExplorer psarcExplorer)
	{
		_logger = logger;
		_musicExtractor = musicExtractor;
		_psarcExplorer = psarcExplorer;
	}

	/// <summary>
	/// Analyzes the LUFS loudness of an audio file.
	/// </summary>
	public async Task<float?> AnalyzeLufsAsync(string audioFilePath, CancellationToken ct = default)
	{
		try
		{
			// Measurement runs on the thread pool so a long read doesn't block the caller; the
			// token reaches both the measurement and the scheduling.
			double? lufs = await Task.Run(() => Loudness.MeasureFile(audioFilePath, ct), ct);
			return (float?)lufs;
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw; // propagate user cancellation to caller
		}
		catch (Exception ex)
		{
			// Any other failure comes back as null, which NormalizeSongAsync reports as a failed
			// song instead of stopping the batch.
			_logger.Log(LogLevel.Warning, $"LUFS analysis failed: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Normalizes the volume of a single CDLC song.
	/// </summary>
	public async Task<NormalizationResult> NormalizeSongAsync(
		Song song,
		AudioNormalizationOptions options,
		CancellationToken ct = default)
	{
		NormalizationResult result = new() { Song = song };

		try
		{
			// Skip official/pack content
			if (song.IsOfficialDlc || song.IsSongPack || song.IsRsCompPack || song.IsSongsPsarc)
			{
				result.Skipped = true;
				result.Message = "Skipped (official/pack)";
				return result;
			}

			// Step 1: Extract audio from PSARC
			string? audioPath = await _musicExtractor.ExtractMusic(song);
			if (string.IsNullOrEmpty(audioPath) || !File.Exists(audioPath))
			{
				result.Failed = true;
				result.Message = "Audio extraction failed";
				return result;
			}

			// Step 2: Analyze LUFS loudness
			float? lufs = await AnalyzeLufsAsync(audioPath, ct);
			if (lufs == null)
			{
				result.Failed = true;
				result.Message = "LUFS analysis failed";
				return result;
			}

			result.MeasuredLufs = lufs.Value;

			// Step 3: Calculate volume offset
			// Formula: (LUFS_measured + LUFS_target * -1) * correction * multiplier
			float lufsOffset = (lufs.Value + options.TargetLufs * -1) * options.CorrectionFactor * options.CorrectionMultiplier;
			result.CalculatedOffset = lufsOffset;
			result.NewAudioVolume = options.TargetAudioVolume + lufsOffset;
			result.NewPreviewVolume = options.TargetPreviewVolume + lufsOffset;
			result.NewToneVolume = options.TargetToneVolume + lufsOffset;

			// Step 4: Update manifest in PSARC
			EditOptions editOptions = new(EditMode.InMemory, true);

			// Edits go through the session; nothing is kept unless Commit is reached, so an
			// exception in the edit leaves the package uncommitted.
			await using PsarcEditSession session = PsarcEditSession.Begin(song.FilePath);
			await PsarcEditor.EditFiles(
				session.Psarc,
				editOptions,
				file => PsarcEntryNames.IsManifest(file.Name),
				file =>
				{
					//run async task from sync function to use original function from Rocksmith2014.Essentials
					ValueTask<Rocksmith2014.Common.Manifest.Manifest> jsonTask = ManifestModule.fromJsonStream(file.Data);
					// The edit callback is synchronous, so the manifest parse is waited on here.
					Rocksmith2014.Common.Manifest.Manifest manifest = jsonTask.Result; // Run synchronously for lambda
					foreach (AttributesContainer attr in manifest.Entries.Values)
					{
						// A manifest with no song volume is treated as already at the target, so
						// its tones move by exactly the new volume minus the target.
						float oldVolume = attr.Attributes.SongVolume ?? options.TargetAudioVolume;
						attr.Attributes.SongVolume = result.NewAudioVolume;
						attr.Attributes.PreviewVolume = result.NewPreviewVolume;

						// Proportionally adjust per-tone volume and maxVolume referenceLevel
						if (options.AdjustToneVolumes && attr.Attributes.Tones is not null)
						{
							// Tones move by the same step as the song volume, which keeps them
							// level relative to the song.
							float delta = result.NewAudioVolume - oldVolume;

							foreach (ToneDto tone in attr.Attributes.Tones)
							{
								AdjustToneVolume(tone, delta);
							}

							// Counts add up across every manifest and attribute entry, while the
							// delta keeps only the last one, so the log shows one delta even when
							// entries differ.
							result.TonesAdjusted += attr.Attributes.Tones.Length;
							result.ToneVolumeDelta = delta;
						}
					}

					Stream modifiedData = PsarcEditor.MakeManifestData(manifest);
					return new NamedEntry(file.Name, modifiedData);
				});
			session.Commit();

			string toneInfo = result.TonesAdjusted > 0 ? $" | Tones: {result.TonesAdjusted} adjusted by {result.ToneVolumeDelta:F2} dB" : "";
			_logger.Log(LogLevel.Information, $"Normalized: {song.ArtistName} - {song.Title} | LUFS: {lufs.Value:F1} | Offset: {lufsOffset:F2}{toneInfo}");
			result.Success = true;
			result.Message = $"LUFS: {lufs.Value:F1}, Offset: {lufsOffset:F2}{toneInfo}";
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// A cancelled song is marked skipped rather than failed, so the batch counts don't
			// show it as an error.
			result.Skipped = true;
			result.Message = "Cancelled";
		}
		catch (Exception ex)
		{
			result.Failed = true;
			result.Message = $"Error: {ex.Message}";
		}

		return result;
	}

	/// <summary>
	/// Batch normalizes multiple songs.
	/// </summary>
	public async Task<List<NormalizationResult>> NormalizeSongsAsync(
		List<Song> songs,
		AudioNormalizationOptions options,
		IProgress<FileOperationProgress>? progress = null,
		CancellationToken ct = default)
	{
		// The check runs once before the batch; the game starting mid-batch is not caught here.
		if (IsGameRunning())
		{
			throw new RocksmithRunningException("normalizing volume");
		}

		List<NormalizationResult> results = new();
		int totalSongs = songs.Count;
		FileOperationProgress progressData = new()
		{
			Total = totalSongs
		};

		foreach (Song song in songs)
		{
			// Cancellation stops before the next song, so results hold only the songs that were
			// attempted.
			if (ct.IsCancellationRequested)
				break;

			NormalizationResult result = await NormalizeSongAsync(song, options, ct);
			results.Add(result);

			// Processed always goes up, and skipped or failed goes up only for the matching flag,
			// so successes are processed minus the other two.
			progressData.IncrementProcessed();
			if (result.Skipped)
				progressData.IncrementSkipped();
			if (result.Failed)
				progressData.IncrementFailed();

			// The same progress object is reported every time, so a receiver sees the latest
			// counts instead of a snapshot.
			progress?.Report(progressData);
		}

		return results;
	}

	/// <summary>
	/// Adjusts a tone's volume and maxVolume by the given delta (in dB).
	/// </summary>
	private static void AdjustToneVolume(ToneDto tone, float delta)
	{
		tone.Volume = AdjustVolumeString(tone.Volume, delta);

		// A null MacVolume stays null; only Volume is always rewritten.
		if (tone.MacVolume is not null)
			tone.MacVolume = AdjustVolumeString(tone.MacVolume, delta);
	}

	/// <summary>
	/// Parses a volume string, applies a dB delta, and formats back to string.
	/// </summary>
	private static string AdjustVolumeString(string volumeStr, float delta)
	{
		// Null or empty input comes back unchanged, as does any text that won't parse.
		if (string.IsNullOrEmpty(volumeStr))
			return volumeStr;

		// Commas become dots and everything except digits, dots and minus is removed, so "-12,5
		// dB" parses as -12.5.
		string normalized = volumeStr.Replace(',', '.');
		string numeric = System.Text.RegularExpressions.Regex.Replace(normalized, @"[^0-9.-]", "");

		if (!float.TryParse(numeric, System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out float value))
			return volumeStr;

		// Example: -12.5 + 1.26 = -11.24, rounded to -11.2 and written as "-11.200"; output always
		// uses three decimals and the invariant culture.
		double adjusted = Math.Round((double)(value + delta), 1, MidpointRounding.AwayFromZero);
		return adjusted.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
	}
}
