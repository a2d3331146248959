using System;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RalvoVo.Services;

namespace RalvoVo.ViewModels.Common;

/// <summary>
/// One row of the notification center, built whole on every rebuild; the row template reads the
/// derived flags below.
/// </summary>
internal sealed class NotificationRow
{
    public string Key { get; init; } = "";
    public NotificationKind Kind { get; init; }
    public Geometry? Icon { get; init; }
    public IBrush Accent { get; init; } = Brushes.Muted;
    public string Title { get; init; } = "";
    public string? Message { get; init; }

    /// <summary>Percent done (0-100) while something downloads; null hides the bar.</summary>
    public double? Progress { get; init; }

    public bool IsUnread { get; init; }
    public bool IsDimmed { get; init; }
    public string? ActionLabel { get; init; }
    public ICommand? ActionCommand { get; init; }
    public object? ActionParameter { get; init; }
    public ICommand? CloseCommand { get; init; }
    public object? CloseParameter { get; init; }
    public string? DeadlineText { get; init; }
    public string? Link { get; init; }
    public string? IgnitionId { get; init; }
    public DateTimeOffset? At { get; init; }
    public string TimeText { get; init; } = "";

    public bool HasDeadline => !string.IsNullOrEmpty(DeadlineText);

    // What the row template binds.
    public double Opacity => IsDimmed ? 0.6 : 1.0;
    public IBrush IconBrush => Accent;
    public bool HasTime => !string.IsNullOrEmpty(TimeText);
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public string? ErrorText => DeadlineText;
    public bool HasError => HasDeadline;
    public bool IsProgressVisible => Progress != null;
    public bool HasAction => ActionLabel != null && ActionCommand != null;
    public bool HasOpenTarget => Link != null;
    public bool HasActions => HasAction || HasOpenTarget;
    public bool CanDismiss => CloseCommand != null;
    public ICommand? DismissCommand => CloseCommand;
    public object? DismissParameter => CloseParameter;

    /// <summary>Accent colours by meaning.</summary>
    internal static class Brushes
    {
        public static readonly IBrush Info = new ImmutableSolidColorBrush(Color.Parse("#5B8DEF"));
        public static readonly IBrush Success = new ImmutableSolidColorBrush(Color.Parse("#34C77B"));
        public static readonly IBrush Danger = new ImmutableSolidColorBrush(Color.Parse("#F16063"));
        public static readonly IBrush Warning = new ImmutableSolidColorBrush(Color.Parse("#F5B83D"));
        public static readonly IBrush Muted = new ImmutableSolidColorBrush(Color.Parse("#8E93A3"));
        public static readonly IBrush Gold = new ImmutableSolidColorBrush(Color.Parse("#E5B93D"));
        public static readonly IBrush Ignition = new ImmutableSolidColorBrush(Color.Parse("#F2784B"));
    }

    /// <summary>Row icons, plain geometry on a 24 by 24 grid.</summary>
    internal static class Icons
    {
        public static readonly Geometry Update = StreamGeometry.Parse("M11,3 H13 V13 L16.5,9.5 L18,11 L12,17 L6,11 L7.5,9.5 L11,13 Z M4,19 H20 V21 H4 Z");
        public static readonly Geometry Error = StreamGeometry.Parse("F1 M12,2 A10,10 0 1 1 11.99,2 Z M11,6 V14 H13 V6 Z M11,16 V18 H13 V16 Z");
        public static readonly Geometry Folder = StreamGeometry.Parse("M2,5 H9 L11,7 H22 V20 H2 Z");
        public static readonly Geometry Plugin = StreamGeometry.Parse("M8,2 H10 V7 H14 V2 H16 V7 H19 V12 A7,7 0 0 1 13,18.9 V22 H11 V18.9 A7,7 0 0 1 5,12 V7 H8 Z");
        public static readonly Geometry Megaphone = StreamGeometry.Parse("M3,9 H8 L18,4 V20 L8,15 H7 L8,21 H5 L4,15 H3 Z M20,10 H22 V14 H20 Z");
        public static readonly Geometry Warning = StreamGeometry.Parse("F1 M12,2 L23,21 H1 Z M11,9 V15 H13 V9 Z M11,17 V19 H13 V17 Z");
        public static readonly Geometry Check = StreamGeometry.Parse("M9,16.2 L4.8,12 L3.4,13.4 L9,19 L21,7 L19.6,5.6 Z");
        public static readonly Geometry Activity = StreamGeometry.Parse("M3,10 H6 V20 H3 Z M10.5,4 H13.5 V20 H10.5 Z M18,13 H21 V20 H18 Z");
        public static readonly Geometry Flag = StreamGeometry.Parse("M5,2 H7 V3 H19 L16,8 L19,13 H7 V22 H5 Z");
        public static readonly Geometry Trophy = StreamGeometry.Parse("M6,2 H18 V4 H22 V8 A4,4 0 0 1 17.6,12 A6,6 0 0 1 13,15.9 V19 H17 V22 H7 V19 H11 V15.9 A6,6 0 0 1 6.4,12 A4,4 0 0 1 2,8 V4 H6 Z");
        public static readonly Geometry Bell = StreamGeometry.Parse("M12,2 A2,2 0 0 1 14,4 V4.3 A7,7 0 0 1 19,11 V16 L21,18 V19 H3 V18 L5,16 V11 A7,7 0 0 1 10,4.3 V4 A2,2 0 0 1 12,2 Z M10,20 H14 A2,2 0 0 1 10,20 Z");
    }
}
