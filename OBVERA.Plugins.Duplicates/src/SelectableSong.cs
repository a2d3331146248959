using CommunityToolkit.Mvvm.ComponentModel;
using OBVERA.Core.Entities;

namespace OBVERA.Plugins.Duplicates;

/// <summary>
/// One row of the duplicates grid: the song, the label of the group it is listed under and its tick.
/// </summary>
public partial class SelectableSong(Song song) : ObservableObject
{
    public Song Song { get; } = song;

    public string Group { get; set; } = "";

    [ObservableProperty]
    private bool isChecked;
}
