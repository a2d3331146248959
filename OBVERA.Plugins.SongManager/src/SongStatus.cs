namespace OBVERA.Plugins.SongManager;

/// <summary>A library row's single primary status, drawn by the Status chip column. Tone picks the
/// chip colour and Kind gives it a stable automation id. None means no chip is drawn.</summary>
/// <param name="Kind">Which status the row carries, for the chip's automation id.</param>
/// <param name="Label">The word shown on the chip.</param>
/// <param name="Tone">The chip's colour token.</param>
/// <param name="Tooltip">What the chip explains on hover.</param>
internal readonly record struct SongStatus(
    SongStatusKind Kind, string Label, StatusTone Tone, string Tooltip)
{
    /// <summary>No status: the row's Status chip stays empty.</summary>
    public static readonly SongStatus None = new(SongStatusKind.None, string.Empty, StatusTone.None, string.Empty);
}

/// <summary>Which status a row carries; None draws no chip.</summary>
internal enum SongStatusKind { None, Update, Reported, OutOfSync, NeedsDd, OldToolkit, Issues, Repaired }

/// <summary>The colour token pair a status chip is drawn with.</summary>
internal enum StatusTone { None, Accent, Warning, Danger, Success }
