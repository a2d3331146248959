using CommunityToolkit.Mvvm.ComponentModel;

namespace OBVERA.LocalTools.FileOperations;

public class FileOperationProgress : ObservableObject
{
    /// <summary>
    /// Fixed at creation; counters can exceed it when one file is counted in two buckets.
    /// </summary>
    public int Total { get; init; }

    private int _processed;
    public int Processed => _processed;

    private int _skipped;
    public int Skipped => _skipped;

    private int _failed;
    public int Failed => _failed;

    /// <summary>
    /// Sum of all counters; it can exceed Total when a file is counted both processed and failed.
    /// </summary>
    public int Done => _processed + _skipped + _failed;

    private string _currentFile = string.Empty;

    /// <summary>
    /// The file the operation is working on right now.
    /// </summary>
    public string CurrentFile
    {
        get => _currentFile;
        // Null becomes empty, so readers never see null; no change notification is raised.
        set => Interlocked.Exchange(ref _currentFile, value ?? string.Empty);
    }

    // Interlocked so the counters stay correct when updated from several threads.
    public void IncrementProcessed(int count = 1) { Interlocked.Add(ref _processed, count); }
    public void IncrementSkipped() { Interlocked.Increment(ref _skipped); }
    /// <summary>
    /// Counters raise no PropertyChanged; observers read them from the reported object.
    /// </summary>
    public void IncrementFailed() { Interlocked.Increment(ref _failed); }
}
