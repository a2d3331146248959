/*
 * Exception types for invalid repair settings, an exceeded playable-arrangement limit, an empty
 * song collection, tagger art parsing and a missing tagger theme, plus one for when Rocksmith is
 * running; most follow the usual three-constructor pattern and pass the message and inner
 * exception straight to the base.
 */
namespace OBVERA.Core.Exceptions;

public class InvalidRepairSettingsException : Exception
{
    public InvalidRepairSettingsException() { }

    public InvalidRepairSettingsException(string message) : base(message) { }

    public InvalidRepairSettingsException(string message, Exception innerException) : base(message, innerException) { }
}

public class MaximumPlayableArragementLimitExceededException : Exception
{
    /// <summary>
    /// Leaves the message at the base default, so no arrangement number is reported.
    /// </summary>
    public MaximumPlayableArragementLimitExceededException() { }

    /// <summary>
    /// The message is built from the number, so 5 yields "Maximum playable arrangement limit
    /// exceeded 5".
    /// </summary>
    public MaximumPlayableArragementLimitExceededException(int arrNumber) : base($"Maximum playable arrangement limit exceeded {arrNumber}") { }

    public MaximumPlayableArragementLimitExceededException(int arrNumber, Exception innerException) : base($"Maximum playable arrangement limit exceeded {arrNumber}", innerException) { }
}

public class SongCollectionEmptyException : Exception
{
    public SongCollectionEmptyException() { }

    public SongCollectionEmptyException(string message) : base(message) { }

    public SongCollectionEmptyException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>Thrown when an action needs Rocksmith to be closed but it is running.</summary>
public class RocksmithRunningException(string action) :
    InvalidOperationException($"Rocksmith is running. Close the game before {action}.");

/// <summary>
/// The message comes only from the caller, so the failing art input must be named there.
/// </summary>
public class TaggerArtParsingException : Exception
{
    public TaggerArtParsingException() { }

    public TaggerArtParsingException(string message) : base(message) { }

    public TaggerArtParsingException(string message, Exception innerException) : base(message, innerException) { }
}

public class TaggerMissingThemeException : Exception
{
    public TaggerMissingThemeException() { }

    public TaggerMissingThemeException(string message) : base(message) { }

    public TaggerMissingThemeException(string message, Exception innerException) : base(message, innerException) { }
}
