using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using OBVERA.Core;

namespace OBVERA.LocalTools.Storage;

/// <summary>
/// One folder OBVERA2 writes that takes up disk space.
/// </summary>
public sealed partial class StorageLocation : ObservableObject
{
    /// <summary>
    /// Left unset (<see cref="StorageCleanKind.None"/>), the row is measured and shown
    /// but offers no Clean button.
    /// </summary>
    public StorageCleanKind CleanKind { get; init; }

    /// <summary>
    /// What the Clean button warns about — leave unset to use a generic message. Only
    /// used when <see cref="CleanKind"/> is set.
    /// </summary>
    public string? CleanWarning { get; init; }

    /// <summary>
    /// Whether this location offers a Clean action.
    /// </summary>
    public bool CanClean => CleanKind != StorageCleanKind.None;

    /// <summary>
    /// Friendly group name used by the grid ("OBVERA2", "Game", ...).
    /// </summary>
    public required string Category { get; init; }

    /// <summary>
    /// Short folder name shown in the list.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Full path to the folder.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Why the app writes here, shown under the name.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Measured size in bytes. <c>null</c> until the first scan finishes or if the
    /// folder does not exist.
    /// </summary>
    [ObservableProperty]
    public partial long? SizeBytes { get; set; }

    /// <summary>
    /// Whether a scan for this location is running right now.
    /// </summary>
    [ObservableProperty]
    public partial bool IsMeasuring { get; set; }

    /// <summary>
    /// Whether the folder currently exists on disk.
    /// </summary>
    public bool Exists => Directory.Exists(Path) || File.Exists(Path);

    /// <summary>
    /// Human friendly size for the grid. Distinguishes "still measuring", "not created
    /// yet" (folder missing) and "0 B" (folder exists but holds nothing).
    /// </summary>
    public string SizeText
    {
        get
        {
            if (IsMeasuring)
            {
                return "measuring...";
            }

            // Existence is checked before SizeBytes, so a deleted folder reads "not created yet"
            // even while an old size is still held.
            if (!Exists)
            {
                return "not created yet";
            }

            // The folder exists but has not been measured yet.
            if (SizeBytes is not { } size)
            {
                return "...";
            }

            return StorageService.FormatSize(size);
        }
    }

    /// <summary>
    /// SizeText is computed, so it needs an explicit change notice whenever an input it reads
    /// changes.
    /// </summary>
    partial void OnSizeBytesChanged(long? value) => OnPropertyChanged(nameof(SizeText));

    /// <summary>
    /// Clearing IsMeasuring must refresh the text, or the grid stays on "measuring...".
    /// </summary>
    partial void OnIsMeasuringChanged(bool value) => OnPropertyChanged(nameof(SizeText));
}
