using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PrilaTra;

// The gold orb beside an AI CHECK or AI ANALYSIS heading. A halo marks a check in progress; it
// pulses only when lite mode is off and Windows allows client-area animation, so the state still
// shows without motion.
internal sealed class DiagnosticOrb : FrameworkElement
{
    static readonly Brush Body = Frozen(new RadialGradientBrush(Color.FromRgb(0xFF, 0xF0, 0xC4), Color.FromRgb(0xC8, 0x96, 0x2E)));
    static readonly Brush Halo = Frozen(new SolidColorBrush(Color.FromArgb(70, 0xFF, 0xD9, 0x78)));
    static readonly Pen Rim = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x8D, 0x6A, 0x22)), 1));

    readonly bool lite;
    bool working;

    internal DiagnosticOrb(bool lite)
    {
        this.lite = lite;
        Width = Height = 22;
        Margin = new Thickness(0, 0, 10, 0);
        VerticalAlignment = VerticalAlignment.Center;
        IsHitTestVisible = false;
        Focusable = false;
    }

    internal void Start() => Working(true);

    internal void Working(bool on)
    {
        if (on == working) return;
        working = on;
        // A null animation stops the pulse and leaves the base opacity of 1.
        BeginAnimation(OpacityProperty, on && !lite && SystemParameters.ClientAreaAnimation
            ? new DoubleAnimation(1, 0.45, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
            : null);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext d)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        double radius = Math.Min(ActualWidth, ActualHeight) / 2;
        if (working) d.DrawEllipse(Halo, null, center, radius, radius);
        d.DrawEllipse(Body, Rim, center, radius * 0.6, radius * 0.6);
    }

    static T Frozen<T>(T value) where T : Freezable { value.Freeze(); return value; }
}
