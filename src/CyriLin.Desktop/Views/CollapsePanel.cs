/*
 * A decorator that shows only a fraction of its child's height. The child is always measured and
 * arranged at its full natural height, while the panel reports that height multiplied by Progress,
 * so the clipping turned on by default hides the rest. When Progress changes, it tweens over 180
 * ms, and each step re-runs measure, so the parent layout grows or shrinks smoothly with it.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Panel colapsable animado: la altura visible del contenido se escala con
/// <see cref="ProgressProperty"/> (animada) y el resto se recorta con <c>ClipToBounds</c>.
/// </summary>
public class CollapsePanel : Decorator
{
    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<CollapsePanel, double>(nameof(Progress), 1.0);

    static CollapsePanel()
    {
        // Every intermediate value of the animation invalidates measure; without this, the
        // reported height would jump straight to the final value.
        AffectsMeasure<CollapsePanel>(ProgressProperty);
        ClipToBoundsProperty.OverrideDefaultValue<CollapsePanel>(true);
    }

    public CollapsePanel()
    {
        Transitions = new Transitions
        {
            new DoubleTransition { Property = ProgressProperty, Duration = TimeSpan.FromMilliseconds(180) },
        };
    }

    /// <summary>0 = colapsado, 1 = desplegado. Animado al cambiar.</summary>
    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (Child is null) return default;
        // Infinite height makes the child report its natural full height however little space the
        // parent offers.
        Child.Measure(availableSize.WithHeight(double.PositiveInfinity));
        double t = Math.Clamp(Progress, 0.0, 1.0);
        // The panel stops taking input once it is less than half open, so a Progress of 0.4 leaves
        // a partly visible child that cannot be clicked.
        IsHitTestVisible = t > 0.5;
        // A child 200 tall at Progress 0.25 reports a height of 50.
        return new Size(Child.DesiredSize.Width, Child.DesiredSize.Height * t);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The child is arranged at its full desired height rather than finalSize.Height, so its
        // content keeps its layout and the overflow is clipped.
        Child?.Arrange(new Rect(0, 0, finalSize.Width, Child.DesiredSize.Height));
        return finalSize;
    }
}
