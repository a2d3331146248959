using CommunityToolkit.Mvvm.ComponentModel;
using RalvoVo.ViewModels.Common;

using OBVERA.UserInterface.Palette;

namespace RalvoVo.ViewModels.Common;

/// <summary>
/// One command line in the palette list, with its highlight state.
/// </summary>
internal sealed partial class PaletteRow : ObservableObject
{
    /// <summary>
    /// Index is fixed at construction, so a reordered or re-filtered match list needs new rows
    /// rather than updated ones.
    /// </summary>
    public PaletteRow ( PaletteCommand command, int index )
    {
        Command = command;
        Index = index;
    }

    public PaletteCommand Command { get; }

    /// <summary>Position within the matched list.</summary>
    public int Index { get; }

    /// <summary>True when the command advertises a keyboard gesture worth displaying.</summary>
    public bool HasGesture => !string.IsNullOrEmpty ( Command.Gesture );

    /// <summary>
    /// The toolkit generates IsHighlighted from this field and raises change notifications for it.
    /// </summary>
    [ObservableProperty] private bool isHighlighted;
}
