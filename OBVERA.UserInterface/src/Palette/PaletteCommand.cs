using System.Windows.Input;

namespace OBVERA.UserInterface.Palette
{
    /// <summary>
    /// One entry of the library command palette: a command the user can run from it.
    /// </summary>
    /// <param name="Group"> Section header the entry is listed under (ex. "Library","Tools"). </param>
    /// <param name="Label"> Display text. </param>
    /// <param name="Command"> Run when the entry is activated. </param>
    /// <param name="Parameter"> Argument passed to <paramref name="Command"/>. </param>
    /// <param name="Hint"> Optional trailing description text. </param>
    /// <param name="Gesture"> Optional formatted keyboard shortcut, eg. "Ctrl+L". </param>
    /// <param name="Keywords"> Optional extra search terms for the entry. </param>
    public sealed record PaletteCommand(string Group, string Label, ICommand Command,
        object? Parameter = null, string? Hint = null, string? Gesture = null, string? Keywords = null);
}
