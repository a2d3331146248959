using Avalonia.Input;

namespace OBVERA.UserInterface.Controls;

/// <summary>
/// Seek request emitted by a view and interpreted by its view model.
/// Bar clicks use the default percent form; arrow keys opt into relative seconds.
/// </summary>
public readonly record struct SeekCommand(bool IsRelative, double Value)
{
    public static SeekCommand BySeconds(double seconds) => new(IsRelative: true, Value: seconds);

    public static SeekCommand ToPercent(double percent) => new(IsRelative: false, Value: percent);
}

/// <summary>
/// Key -> seek mapping for the media bars. Lives in the view layer so we
/// don't need to plumb Avalonia.Key into every view model and unit-test
/// seams.
/// </summary>
public static class SeekKeys
{
    /// <summary>
    /// Distance in seconds for each Left or Right press.
    /// </summary>
    public const double StepSeconds = 5.0;

    /// <summary>
    /// Returns null for keys that do not seek, so callers can leave them unhandled.
    /// </summary>
    public static SeekCommand? FromKey(Key key)
        => key switch
        {
            Key.Left  => SeekCommand.BySeconds(-StepSeconds),
            Key.Right => SeekCommand.BySeconds(StepSeconds),
            Key.Home  => SeekCommand.ToPercent(0),
            Key.End   => SeekCommand.ToPercent(100),
            _         => null,
        };

    /// <summary>
    /// Returns 0 for unknown or empty length. Example: time 3000, length 10000, delta -5 gives
    /// -2000, clamped to 0.
    /// </summary>
    public static long StepTargetMs(long timeMs, long lengthMs, double deltaSeconds)
    {
        if (lengthMs <= 0) return 0;
        // Rounds seconds to whole milliseconds before adding, so 1.2345 s becomes 1235 ms.
        var targetMs = timeMs + (long)Math.Round(deltaSeconds * 1000.0);
        return Math.Clamp(targetMs, 0L, lengthMs);
    }
}
