/*
 * Notification categories, each with a fixed integer value from zero to five.
 */
namespace RalvoVo.Services;

internal enum NotificationKind
{
    AppUpdates = 0,
    Announcements = 1,
    AppActivity = 2,
    Reports = 3,
    Achievements = 4,
    IgnitionActivity = 5,
}
