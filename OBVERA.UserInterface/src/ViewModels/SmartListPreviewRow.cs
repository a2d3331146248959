using Avalonia.Media;

namespace OBVERA.UserInterface.ViewModels;

/// <summary>One row of the live-preview table.</summary>
public sealed record SmartListPreviewRow(int Number, string Badge, IBrush BadgeBackground, IBrush BadgeForeground,
    string Title, string Artist, string Mastery, string LastPlayed);
