/*
 * Holds counters and text describing a running batch job as bindable properties. Each setter
 * stores the value and then raises a change notification under the property's name. Bound views
 * therefore refresh on every assignment, even when the new value equals the old one.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.Core.Utils;

public class ProgressAggregatorService : ObservableObject
{
    /// <summary>
    /// Setters do no range checks and no thread marshalling, so the notification fires on whichever
    /// thread assigns the value.
    /// </summary>
    private int _processed;
    private int _total;
    private int _failed;
    private int _skipped;
    /// <summary>
    /// Both strings start empty, so reads before the first set return empty text rather than null.
    /// </summary>
    private string _detail = string.Empty;
    private string _currentFile = string.Empty;

    public int Processed
    {
        get => _processed;
        set
        {
            _processed = value;
            OnPropertyChanged(nameof(Processed));
        }
    }

    public int Total
    {
        get => _total;
        set
        {
            _total = value;
            OnPropertyChanged(nameof(Total));
        }
    }

    public int Failed
    {
        get => _failed;
        set
        {
            _failed = value;
            OnPropertyChanged(nameof(Failed));
        }
    }

    public int Skipped
    {
        get => _skipped;
        set
        {
            _skipped = value;
            OnPropertyChanged(nameof(Skipped));
        }
    }

    public string Detail
    {
        get => _detail;
        set
        {
            _detail = value;
            OnPropertyChanged(nameof(Detail));
        }
    }

    public string CurrentFile
    {
        get => _currentFile;
        set
        {
            _currentFile = value;
            OnPropertyChanged(nameof(CurrentFile));
        }
    }
}
