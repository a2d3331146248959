/*
 * Pairs a stage name with the background and foreground brushes used to draw it.
 */
using Avalonia.Media;

namespace OBVERA.Plugins.Inbox;

internal sealed record StagePill(string Name, IBrush Background, IBrush Foreground);
