/*
 * Draws an animated two-colour arc spinner that always asks for 48 by 48 times Unit. A frame loop
 * starts when the control is attached to the visual tree or made visible. Each frame it
 * invalidates the visual and requests the next frame from the top level, stopping once the control
 * is not effectively visible or has no top level. Render takes rotation and arc length from
 * wall-clock time since construction, so frame rate does not change the animation's speed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace CyriLin.Desktop.Views;

public sealed class Spinner : Avalonia.Controls.Control
{
    public static readonly StyledProperty<IBrush> Color1Property =
        AvaloniaProperty.Register<Spinner, IBrush>(nameof(Color1), Brushes.White);
    public static readonly StyledProperty<IBrush> Color2Property =
        AvaloniaProperty.Register<Spinner, IBrush>(nameof(Color2), new SolidColorBrush(Color.Parse("#FF3D00")));
    public static readonly StyledProperty<double> UnitProperty =
        AvaloniaProperty.Register<Spinner, double>(nameof(Unit), 1.0);

    /// <summary>
    /// Time origin for every frame's phase calculation.
    /// </summary>
    private readonly DateTime _start = DateTime.UtcNow;
    private bool _animating;

    public IBrush Color1 { get => GetValue(Color1Property); set => SetValue(Color1Property, value); }
    public IBrush Color2 { get => GetValue(Color2Property); set => SetValue(Color2Property, value); }
    public double Unit   { get => GetValue(UnitProperty);   set => SetValue(UnitProperty, value); }

    static Spinner() {
        AffectsMeasure<Spinner>(UnitProperty);
    }

    /// <summary>
    /// Ignores availableSize, so Unit alone sets the desired size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(48 * Unit, 48 * Unit);

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        StartLoop();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
        base.OnPropertyChanged(change);
        if (change.Property == IsVisibleProperty && IsVisible)
            StartLoop();
    }

    private void StartLoop() {
        // Stops a second frame chain from starting, which would invalidate the control twice per
        // frame.
        if (_animating) return;
        // With no top level yet, nothing starts here; attaching to the visual tree calls this
        // again.
        if (TopLevel.GetTopLevel(this) is not { } topLevel) return;
        _animating = true;
        topLevel.RequestAnimationFrame(OnFrame);
    }

    private void OnFrame(TimeSpan _) {
        if (!IsEffectivelyVisible || TopLevel.GetTopLevel(this) is not { } topLevel) {
            // Clearing the flag lets a later visibility change or reattachment restart the loop.
            _animating = false;
            return;
        }
        InvalidateVisual();
        topLevel.RequestAnimationFrame(OnFrame);
    }

    public override void Render(DrawingContext context) {
        double size      = 48 * Unit;
        double thickness = 5 * Unit;
        double t         = (DateTime.UtcNow - _start).TotalSeconds;
        var    center    = new Point(size / 2, size / 2);
        double radius    = (size - thickness) / 2;

        // One full turn per second, while p runs from 0 to 1 over two seconds.
        double groupRotation = (t % 1.0) * 360;
        double p = (t % 2.0) / 2.0;
        double sweep = SweepDegrees(p);
        // At p = 0 the sweep is 0, so nothing is drawn.
        if (sweep <= 0.01) return;

        // Moves the centre to the origin, rotates, then moves it back, so the rotation is about
        // the centre.
        var matrix = Matrix.CreateTranslation(-center.X, -center.Y)
                   * Matrix.CreateRotation(groupRotation * Math.PI / 180.0)
                   * Matrix.CreateTranslation(center.X, center.Y);

        using (context.PushTransform(matrix)) {
            DrawArc(context, Color1, thickness, center, radius, -135, sweep);
            // Same start angle with a negated sweep, so the second arc mirrors the first.
            DrawArc(context, Color2, thickness, center, radius, -135, -sweep);
        }
    }

    /// <summary>
    /// Maps p to a point on a unit square's edges and returns its angle from the square's centre,
    /// shifted by 135. For example, p = 0.25 gives x = 0.5, y = 0 and 45 degrees, while p ≥ 0.75
    /// gives 180.
    /// </summary>
    private static double SweepDegrees(double p) {
        double x, y;
        if      (p < 0.5)  { x = p / 0.5;         y = 0; }
        else if (p < 0.75) { x = 1;               y = (p - 0.5) / 0.25; }
        else               { x = 1;               y = 1; }
        double deg = Math.Atan2(y - 0.5, x - 0.5) * 180.0 / Math.PI + 135.0;
        return deg < 0 ? deg + 360 : deg;
    }

    private static void DrawArc(DrawingContext ctx, IBrush brush, double thickness,
                                Point c, double r, double startDeg, double sweepDeg) {
        double a1 = startDeg * Math.PI / 180.0;
        double a2 = (startDeg + sweepDeg) * Math.PI / 180.0;
        var start = new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1));
        var end   = new Point(c.X + r * Math.Cos(a2), c.Y + r * Math.Sin(a2));
        var geo   = new StreamGeometry();
        using (var g = geo.Open()) {
            g.BeginFigure(start, false);
            // The large-arc flag is needed once |sweep| exceeds 180, and a negative sweep draws
            // counter-clockwise.
            g.ArcTo(end, new Size(r, r), 0, Math.Abs(sweepDeg) > 180, sweepDeg >= 0 ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
            g.EndFigure(false);
        }
        ctx.DrawGeometry(null, new Pen(brush, thickness), geo);
    }
}
