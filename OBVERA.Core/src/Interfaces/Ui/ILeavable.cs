using System.Threading.Tasks;

namespace OBVERA.Core.Interfaces.Ui;

/// <summary>
/// Implemented by a plugin screen's content view-model when it needs a chance
/// to do asynchronous work before its screen is hidden — closing the plugin or
/// switching to another menu entry.
/// </summary>
public interface ILeavable {
    /// <summary>
    /// Called before the screen is hidden.
    /// </summary>
    Task LeaveTab();

    /// <summary>
    /// Called before the screen is hidden, telling whether the plugin is closing.
    /// By default it forwards to the parameterless <see cref="LeaveTab()" />.
    /// </summary>
    Task LeaveTab(bool isClosing) => LeaveTab();
}
