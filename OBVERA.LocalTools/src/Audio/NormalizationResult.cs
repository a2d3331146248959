/*
 * Carries one song's normalization outcome: success, failure or skip flags, a message, the
 * measured loudness, the computed offset and the resulting volumes.
 */
using OBVERA.Core.Entities;

namespace OBVERA.LocalTools.Audio;

/// <summary>
/// Result of normalizing a single song's audio volume.
/// </summary>
public class NormalizationResult
{
	public Song Song { get; set; } = null!;
	public bool Success { get; set; }
	public bool Failed { get; set; }
	public bool Skipped { get; set; }
	public string Message { get; set; } = string.Empty;
	public float MeasuredLufs { get; set; }
	public float CalculatedOffset { get; set; }
	public float NewAudioVolume { get; set; }
	public float NewPreviewVolume { get; set; }
	public float NewToneVolume { get; set; }
	public int TonesAdjusted { get; set; }
	/// <summary>
	/// Holds the delta from the last manifest entry whose tones were adjusted, while TonesAdjusted
	/// totals the tones over every such entry.
	/// </summary>
	public float ToneVolumeDelta { get; set; }
}
