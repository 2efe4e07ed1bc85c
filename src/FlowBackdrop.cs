/*
 * Paints a set of soft wavy bands into a child DrawingVisual once per size, then animates them by
 * moving that visual along a small ellipse through a TranslateTransform instead of redrawing.
 * OnRender builds the geometry and PositionBands sets the offset from a stopwatch.
 * CompositionTarget.Rendering drives the offset each frame only while UpdateMotion finds every
 * condition met. Loaded and Unloaded add and remove the window and system-setting subscriptions,
 * and after Dispose a later load starts nothing.
 */
using System.Windows;
using System.Windows.Media;

namespace TalriRel.Windows;

internal sealed class FlowBackdrop : FrameworkElement, IDisposable
{
    /// <summary>
    /// Holds the single DrawingVisual; VisualChildrenCount and GetVisualChild expose it to WPF,
    /// without which the bands would not be rendered.
    /// </summary>
    private readonly VisualCollection visuals;
    private readonly DrawingVisual bands = new();
    private readonly TranslateTransform drift = new();
    private readonly System.Diagnostics.Stopwatch clock = new();
    private Window? window;
    /// <summary>
    /// Size.Empty until the first draw, which PositionBands uses to skip moving a visual with
    /// nothing in it.
    /// </summary>
    private Size drawnSize = Size.Empty;
    private bool playing;
    private bool rendering;
    private bool disposed;

    public FlowBackdrop()
    {
        visuals = new VisualCollection(this) { bands };
        bands.Transform = drift;
        // Clipping hides the parts that overscan and drift place outside the element, and without
        // hit testing the backdrop takes no mouse input.
        ClipToBounds = true;
        IsHitTestVisible = false;
        Loaded += Attach;
        Unloaded += Detach;
        IsVisibleChanged += (_, _) => UpdateMotion();
    }

    public bool Playing
    {
        get => playing;
        set
        {
            if (playing == value) return;
            playing = value;
            UpdateMotion();
        }
    }

    protected override int VisualChildrenCount => visuals.Count;
    protected override Visual GetVisualChild(int index) => visuals[index];

    protected override void OnRender(DrawingContext context)
    {
        base.OnRender(context);
        // Redraws only when the laid-out size is positive and differs from the size last drawn;
        // render passes at the same size keep the existing drawing.
        if (RenderSize is { Width: > 0, Height: > 0 } size && size != drawnSize)
        {
            drawnSize = size;
            var (width, height) = (size.Width, size.Height);
            var faintTeal = MakePens(87, 173, 174, height);
            var lavender = MakePens(120, 160, 215, height);
            // The overscan is always larger than the widest horizontal drift of 4.5% of the width,
            // so band ends stay outside the visible area.
            var overscan = width * 0.22 + height * 0.02 + 2;
            using var drawing = bands.RenderOpen();
            // Eleven bands spaced 0.15 of the height apart, from -0.22 of the height at index -2
            // (0.08 - 0.30) to 1.28 at index 8, so the top and bottom edges stay covered under
            // vertical drift.
            for (var index = -2; index <= 8; index++)
            {
                var baseline = height * (0.08 + index * 0.15);
                var amplitude = height * (0.09 + 0.025 * Math.Sin(index * 0.9));
                var curve = new StreamGeometry();
                using (var stroke = curve.Open())
                {
                    stroke.BeginFigure(new Point(-overscan, baseline + amplitude), false, false);
                    stroke.BezierTo(
                        new Point(width * 0.21, baseline - height * 0.2),
                        new Point(width * 0.77, baseline + height * 0.17),
                        new Point(width + overscan, baseline - amplitude),
                        true, false);
                }
                curve.Freeze();
                // Even indices use the teal pens and odd ones lavender; each curve is stroked wide
                // and faint first, then narrow and stronger on top.
                var pens = index % 2 == 0 ? faintTeal : lavender;
                drawing.DrawGeometry(null, pens.glow, curve);
                drawing.DrawGeometry(null, pens.core, curve);
            }
            // The offset is proportional to drawnSize, so it is reapplied after a resize even
            // while motion is stopped.
            PositionBands();
        }
    }

    /// <summary>
    /// For a height of 500 the glow pen is 17.5 units wide at alpha 0x1A and the core pen 5 units
    /// at alpha 0x57.
    /// </summary>
    private static (Pen glow, Pen core) MakePens(byte red, byte green, byte blue, double height)
    {
        var glow = new Pen(new SolidColorBrush(Color.FromArgb(0x1A, red, green, blue)), height * 0.035)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var core = new Pen(new SolidColorBrush(Color.FromArgb(0x57, red, green, blue)), 2 + height * 0.006)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        glow.Freeze();
        core.Freeze();
        return (glow, core);
    }

    private void Attach(object sender, RoutedEventArgs _)
    {
        if (disposed) return;
        window = Window.GetWindow(this);
        if (window is not null) window.StateChanged += WindowChanged;
        // The static event keeps a reference to this handler until RemoveSubscriptions removes it.
        SystemParameters.StaticPropertyChanged += SystemMotionChanged;
        UpdateMotion();
    }

    private void Detach(object sender, RoutedEventArgs _) => RemoveSubscriptions();

    private void RemoveSubscriptions()
    {
        if (window is not null) window.StateChanged -= WindowChanged;
        window = null;
        SystemParameters.StaticPropertyChanged -= SystemMotionChanged;
        SetRendering(false);
    }

    private void WindowChanged(object? _, EventArgs __) => UpdateMotion();

    private void SystemMotionChanged(object? _, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SystemParameters.ClientAreaAnimation)) UpdateMotion();
    }

    /// <summary>
    /// A null window passes the minimized test, since null differs from Minimized.
    /// </summary>
    private void UpdateMotion() => SetRendering(!disposed && playing && IsLoaded && IsVisible
        && window?.WindowState != WindowState.Minimized && SystemParameters.ClientAreaAnimation);

    private void SetRendering(bool enabled)
    {
        // The guard keeps Frame from being subscribed twice, which would run PositionBands twice
        // per frame.
        if (rendering == enabled) return;
        rendering = enabled;
        if (rendering)
        {
            clock.Restart();
            CompositionTarget.Rendering += Frame;
        }
        else
        {
            CompositionTarget.Rendering -= Frame;
            // Resetting the clock first parks the bands at angle zero: no horizontal offset and
            // 5.5% of the height downward.
            clock.Reset();
            PositionBands();
        }
    }

    private void Frame(object? _, EventArgs __) => PositionBands();

    private void PositionBands()
    {
        if (drawnSize.IsEmpty) return;
        // One revolution every 6.4 seconds: at 1.6 s the angle is a quarter turn, giving X = 4.5%
        // of the width and Y = 0.
        var angle = Math.Tau * (clock.Elapsed.TotalSeconds % 6.4) / 6.4;
        drift.X = drawnSize.Width * 0.045 * Math.Sin(angle);
        drift.Y = drawnSize.Height * 0.055 * Math.Cos(angle);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        RemoveSubscriptions();
    }
}
