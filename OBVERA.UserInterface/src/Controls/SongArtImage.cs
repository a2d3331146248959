using Avalonia;
using Avalonia.Controls;
using OBVERA.UserInterface.Services;

namespace OBVERA.UserInterface.Controls;

/// <summary>
/// A package's album art: set <see cref="FilePath"/> to the PSARC and the cover is loaded through
/// <see cref="AlbumThumbnailCache"/>. A package without art shows nothing.
/// </summary>
public class SongArtImage : Image
{
    public static readonly StyledProperty<string?> FilePathProperty =
        AvaloniaProperty.Register<SongArtImage, string?>(nameof(FilePath));

    public string? FilePath
    {
        get => GetValue(FilePathProperty);
        set => SetValue(FilePathProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == FilePathProperty)
            _ = LoadAsync(FilePath);
    }

    private async Task LoadAsync(string? path)
    {
        // The old cover goes at once, so a recycled row never shows another song's art.
        Source = null;
        if (string.IsNullOrEmpty(path))
            return;

        var cover = await AlbumThumbnailCache.GetAsync(path);
        // A newer path may have been set while this one loaded; only the latest is shown.
        if (FilePath == path)
            Source = cover;
    }
}
