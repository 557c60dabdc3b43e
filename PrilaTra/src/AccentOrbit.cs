using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace PrilaTra;

// A small glowing dot that circles along the owner's accent border. It takes no input
// and draws only while the owner is hovered or holds keyboard focus.
sealed class AccentOrbit : FrameworkElement
{
    static readonly DependencyProperty AngleProperty = DependencyProperty.Register(
        "Angle", typeof(double), typeof(AccentOrbit),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    readonly UIElement owner;
    readonly Shape border;
    readonly SolidColorBrush moon, glow;
    Window? window;
    bool attached, running, shown;
    Geometry? sampledGeometry;
    PathGeometry? orbitPath;

    internal AccentOrbit(UIElement owner, Shape border, Color color)
    {
        this.owner = owner;
        this.border = border;
        moon = new SolidColorBrush(color);
        moon.Freeze();
        glow = new SolidColorBrush(Color.FromArgb(50, color.R, color.G, color.B));
        glow.Freeze();

        // The pointer passes through to whatever lies beneath.
        IsHitTestVisible = false;
        Focusable = false;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        IsVisibleChanged += (_, _) => Update();
    }

    void Attach()
    {
        // Loaded can fire more than once, and this guard keeps handlers from being added twice.
        if (attached) return;
        attached = true;
        owner.MouseEnter += Input;
        owner.MouseLeave += Input;
        owner.IsKeyboardFocusWithinChanged += Focus;
        window = Window.GetWindow(owner);
        if (window is not null)
        {
            window.Activated += Active;
            window.Deactivated += Active;
        }
        // A static event keeps this surface reachable until Detach removes the handler.
        SystemParameters.StaticPropertyChanged += SystemChanged;
        Update();
    }

    void Detach()
    {
        if (!attached) return;
        attached = false;
        owner.MouseEnter -= Input;
        owner.MouseLeave -= Input;
        owner.IsKeyboardFocusWithinChanged -= Focus;
        if (window is not null)
        {
            window.Activated -= Active;
            window.Deactivated -= Active;
        }
        window = null;
        SystemParameters.StaticPropertyChanged -= SystemChanged;
        // With attached now false, this hides the dot and stops the sweep.
        Update();
    }

    void Input(object s, MouseEventArgs e) => Update();
    void Focus(object s, DependencyPropertyChangedEventArgs e) => Update();
    void Active(object? s, EventArgs e) => Update();
    void SystemChanged(object? s, PropertyChangedEventArgs e) => Update();

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (attached && (e.Property == Home.KeyboardModeProperty || e.Property == SelectorSpotlight.LiteProperty))
            Update();
    }

    // The dot is shown while this surface is mounted and visible and the owner is hovered
    // (or holds keyboard focus in keyboard mode). The sweep turns only while it is shown,
    // its window is active, the lite spotlight is off, and client-area animation is allowed.
    void Update()
    {
        shown = attached && IsVisible &&
            (Home.GetKeyboardMode(owner) ? owner.IsKeyboardFocusWithin : owner.IsMouseOver);
        // Without a window the sweep never runs.
        bool on = shown && (window?.IsActive ?? false) && !SelectorSpotlight.GetLite(owner) &&
            SystemParameters.ClientAreaAnimation;
        // The animation is replaced only when the running state flips, so repeated updates never
        // restart the sweep from 0.
        if (on != running)
        {
            running = on;
            // A null animation removes the sweep, and Angle falls back to its base value of 0.
            BeginAnimation(AngleProperty, on
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(3)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
        }
        InvalidateVisual();
    }

    // The owner border's own geometry, carried into this surface's space: the moon
    // follows the stroke across every corner.
    internal bool TryGetOrbitPoint(double degrees, out Point point)
    {
        point = default;
        if (!double.IsFinite(degrees) || border.ActualWidth <= 0 || border.ActualHeight <= 0) return false;
        Geometry rendered = border.RenderedGeometry;
        if (rendered.IsEmpty()) return false;
        // The flattened path is rebuilt only when the border hands out a different geometry
        // instance, not on every frame.
        if (!ReferenceEquals(sampledGeometry, rendered))
        {
            sampledGeometry = rendered;
            orbitPath = PathGeometry.CreateFromGeometry(rendered);
        }
        // Wraps any angle into 0..1 of the path length, negatives included: -90 gives ((-90 % 360)
        // + 360) % 360 = 270, so 0.75.
        double fraction = ((degrees % 360d) + 360d) % 360d / 360d;
        orbitPath!.GetPointAtFractionLength(fraction, out Point source, out _);
        try
        {
            // Throws when the two elements share no visual ancestor; the dot is then skipped
            // instead of drawn at a wrong place.
            point = border.TransformToVisual(this).Transform(source);
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }

    protected override void OnRender(DrawingContext d)
    {
        if (!shown || !TryGetOrbitPoint((double)GetValue(AngleProperty), out Point center)) return;
        d.DrawEllipse(glow, null, center, 9, 9);
        d.DrawEllipse(moon, null, center, 4, 4);
    }
}
