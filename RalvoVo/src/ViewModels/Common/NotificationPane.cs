/*
 * Notification pane choices, with fixed integer values zero to three.
 */
namespace RalvoVo.ViewModels.Common;

internal enum NotificationPane
{
    Everything = 0,
    App = 1,
    Reports = 2,
    Achievements = 3,
}
