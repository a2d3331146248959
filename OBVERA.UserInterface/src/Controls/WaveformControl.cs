/*
 * Draws peaks as a row of fixed-width bars, or a plain rounded track when there are none, and
 * colors everything left of the progress position with the played brush. A left-button press
 * starts a scrub that captures the pointer. Each press and later move turns the x position into a
 * percentage for SeekRequested, until release or capture loss clears _scrubbing. Unmodified keys
 * go through SeekKeys.FromKey and come out as KeyboardSeekRequested. Focus handlers switch a
 * keyboard-only outline and request a redraw themselves.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace OBVERA.UserInterface.Controls;

// Custom-rendered seek bar: waveform bars in two brushes (played portion vs the rest).
// Clicking or dragging maps the cursor's x to 0..100 and raises SeekRequested.
public class WaveformControl : Control
{
    /// <summary>
    /// Each bar takes BarWidth + BarGap = 3 px, so a 300 px wide control gets 100 bars.
    /// </summary>
    private const double BarWidth = 2.0;
    private const double BarGap = 1.0;

    // Peak data, 0..1 per bar index.
    public static readonly StyledProperty<float[]> PeaksProperty =
        AvaloniaProperty.Register<WaveformControl, float[]>(nameof(Peaks));

    // Playback progress as 0..100.
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<WaveformControl, double>(nameof(Progress));

    public static readonly StyledProperty<IBrush> PlayedBrushProperty =
        AvaloniaProperty.Register<WaveformControl, IBrush>(
            nameof(PlayedBrush),
            new SolidColorBrush(Color.Parse("#FF4C9AFF")));

    public static readonly StyledProperty<IBrush> UnplayedBrushProperty =
        AvaloniaProperty.Register<WaveformControl, IBrush>(
            nameof(UnplayedBrush),
            new SolidColorBrush(Color.Parse("#FF4A4A5A")));

    private static readonly IPen FocusPen = new Pen(
        new SolidColorBrush(Color.Parse("#FFE0E0E0")), 1.0);

    private bool _scrubbing;
    private bool _showFocus;

    static WaveformControl()
    {
        // Without this registration, setting these properties would not redraw; _showFocus is a
        // plain field, so the focus handlers invalidate by hand.
        AffectsRender<WaveformControl>(PeaksProperty, ProgressProperty, PlayedBrushProperty, UnplayedBrushProperty);
    }

    public WaveformControl()
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        // Focusable and IsTabStop let Tab reach the control, which OnKeyDown and the focus outline
        // depend on.
        Focusable = true;
        IsTabStop = true;
    }

    public float[] Peaks { get => GetValue(PeaksProperty); set => SetValue(PeaksProperty, value); }
    public double Progress { get => GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public IBrush PlayedBrush { get => GetValue(PlayedBrushProperty); set => SetValue(PlayedBrushProperty, value); }
    public IBrush UnplayedBrush { get => GetValue(UnplayedBrushProperty); set => SetValue(UnplayedBrushProperty, value); }

    public event EventHandler<double>? SeekRequested;

    // Seek keys pressed while focused and without modifiers.
    public event EventHandler<SeekCommand>? KeyboardSeekRequested;

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width;
        double height = Bounds.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        if (_showFocus)
        {
            // The half-pixel inset keeps the 1 px pen on whole pixels and inside the bounds.
            context.DrawRectangle(null, FocusPen, new Rect(0.5, 0.5, width - 1, height - 1));
        }

        // Clamping keeps out-of-range Progress from drawing past either edge; width 300 and
        // Progress 40 give playedX 120.
        double playedX = width * (Math.Clamp(Progress, 0.0, 100.0) / 100.0);
        float[]? peaks = Peaks;
        bool hasPeaks = peaks is { Length: > 0 };

        if (!hasPeaks)
        {
            // No waveform: thin progress bar so the control still reads as a seek bar.
            RenderPlainTrack(context, width, height, playedX);
            return;
        }

        // At least one bar is drawn even when the width is under 3 px.
        int barCount = Math.Max(1, (int)(width / (BarWidth + BarGap)));
        double cy = height / 2.0;
        double halfMax = Math.Max(1.0, cy - 1.0);

        for (int i = 0; i < barCount; i++)
        {
            // Each bar averages a proportional slice of the peaks, and the long cast keeps i *
            // Length from overflowing int; 1000 peaks over 100 bars give bar 3 the range 30..39.
            int from = (int)((long)i * peaks!.Length / barCount);
            int to = (int)((long)(i + 1) * peaks.Length / barCount);
            // With fewer peaks than bars a slice can be empty, so it is widened to one peak; 50
            // peaks over 100 bars make bars 0 and 1 both read peak 0.
            if (to <= from)
            {
                to = from + 1;
            }
            float sum = 0;
            int count = 0;
            // The Length bound keeps a widened slice inside the array.
            for (int j = from; j < to && j < peaks.Length; j++)
            {
                sum += peaks[j];
                count++;
            }
            float average = count > 0 ? sum / count : 0f;

            // halfMax leaves a 1 px margin top and bottom, and the minimum of 1 keeps silent
            // stretches visible as 2 px lines.
            double halfHeight = Math.Max(1.0, average * halfMax);
            double x = i * (BarWidth + BarGap);
            // A bar counts as played only if its right edge is at or before playedX, so a bar
            // straddling the position stays unplayed.
            IBrush brush = x + BarWidth <= playedX ? PlayedBrush : UnplayedBrush;
            context.FillRectangle(brush, new Rect(x, cy - halfHeight, BarWidth, halfHeight * 2));
        }
    }

    // Plain rounded bar at the control's center, with the played portion colored.
    private void RenderPlainTrack(DrawingContext context, double width, double height, double playedX)
    {
        // The track is at most 6 px thick but shrinks to fit shorter controls.
        double thickness = Math.Min(6.0, height);
        double y = (height - thickness) / 2.0;
        double radius = thickness / 2.0;
        context.DrawRectangle(
            UnplayedBrush,
            null,
            new RoundedRect(new Rect(0, y, width, thickness), radius));
        if (playedX > 0)
        {
            context.DrawRectangle(
                PlayedBrush,
                null,
                new RoundedRect(new Rect(0, y, playedX, thickness), radius));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Other buttons are left unhandled and start no scrub.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _scrubbing = true;
        // Capture keeps moves and the release arriving outside the bounds; RaiseSeek clamps them
        // to 0 or 100.
        e.Pointer.Capture(this);
        RaiseSeek(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!_scrubbing)
        {
            return;
        }

        RaiseSeek(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_scrubbing)
        {
            return;
        }

        _scrubbing = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture can end without a release, so the flag is cleared here to stop later moves from
        // seeking.
        _scrubbing = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled, or pressed with any modifier, are left to other handlers.
        if (e.Handled || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // Keys for which FromKey yields null fall through unhandled.
        if (SeekKeys.FromKey(e.Key) is { } command)
        {
            KeyboardSeekRequested?.Invoke(this, command);
            e.Handled = true;
        }
    }

    // Keyboard focus has no visual of its own on a custom-drawn control; a gray outline
    // while focused by keyboard navigation, and only then.
    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // Focus from a click leaves the outline off.
        _showFocus = e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional;
        InvalidateVisual();
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        _showFocus = false;
        InvalidateVisual();
    }

    private void RaiseSeek(double x)
    {
        // Skipped before layout, when the division would have no width.
        if (Bounds.Width <= 0)
        {
            return;
        }

        // Width 200 with x 50 gives 25; x -10 gives 0.
        double value = Math.Clamp(x / Bounds.Width, 0.0, 1.0) * 100.0;
        SeekRequested?.Invoke(this, value);
    }
}
