/*
 * Paints a highlight on a selector that follows the mouse, or sits in the middle when there is no
 * pointer. Attach finds the owning element through the templated parent and listens to its mouse
 * moves, its window's activation and the system animation setting; Detach undoes each of these.
 * UpdateHalo combines keyboard mode, visibility, window focus and the inheritable Lite and
 * HaloExcluded flags to switch a keyboard halo on and to start or stop its sliding animation.
 * OnRender hands drawing to SpotlightPaint, which draws either two straight rails from the
 * placement layout or a rounded pill, plus halo lines in the round case.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PrilaTra.Core;

namespace PrilaTra;
/// <summary>Draws a pointer-following highlight on selector rails.</summary>
public sealed class SelectorSpotlight : FrameworkElement
{
    /// <summary>
    /// Inherits, so setting it once on a container reaches each spotlight inside it.
    /// </summary>
    public static readonly DependencyProperty OwnerWindowProperty =
        DependencyProperty.RegisterAttached("OwnerWindow", typeof(Window), typeof(SelectorSpotlight),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty RoundProperty =
        DependencyProperty.RegisterAttached("Round", typeof(bool), typeof(SelectorSpotlight),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty RailBrushProperty =
        DependencyProperty.Register(nameof(RailBrush), typeof(Brush), typeof(SelectorSpotlight),
            new FrameworkPropertyMetadata(Brushes.White,
                FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Clearing paint makes the next OnRender build a new SpotlightPaint, because the rim brush
    /// captures the colour when it is created.
    /// </summary>
    public static readonly DependencyProperty HighlightColorProperty =
        DependencyProperty.Register(nameof(HighlightColor), typeof(Color), typeof(SelectorSpotlight),
            new FrameworkPropertyMetadata(Color.FromRgb(255, 128, 170),
                FrameworkPropertyMetadataOptions.AffectsRender,
                (element, _) => ((SelectorSpotlight)element).paint = null));
    public static Window? GetOwnerWindow(DependencyObject d) => (Window?)d.GetValue(OwnerWindowProperty);
    public static void SetOwnerWindow(DependencyObject d, Window? value) => d.SetValue(OwnerWindowProperty, value);
    public static bool GetRound(DependencyObject d) => (bool)d.GetValue(RoundProperty);
    public static void SetRound(DependencyObject d, bool value) => d.SetValue(RoundProperty, value);
    public Brush RailBrush { get => (Brush)GetValue(RailBrushProperty); set => SetValue(RailBrushProperty, value); }
    public Color HighlightColor
    { get => (Color)GetValue(HighlightColorProperty); set => SetValue(HighlightColorProperty, value); }
    public static readonly DependencyProperty HaloExcludedProperty =
        DependencyProperty.RegisterAttached("HaloExcluded", typeof(bool), typeof(SelectorSpotlight),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static bool GetHaloExcluded(DependencyObject d) => (bool)d.GetValue(HaloExcludedProperty);
    public static void SetHaloExcluded(DependencyObject d, bool value) => d.SetValue(HaloExcludedProperty, value);
    public static readonly DependencyProperty LiteProperty =
        DependencyProperty.RegisterAttached("Lite", typeof(bool), typeof(SelectorSpotlight),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static bool GetLite(DependencyObject d) => (bool)d.GetValue(LiteProperty);
    public static void SetLite(DependencyObject d, bool value) => d.SetValue(LiteProperty, value);
    /// <summary>
    /// Motion needs all six conditions; any false one, such as Lite mode or system client-area
    /// animation turned off, keeps the halo still.
    /// </summary>
    internal static bool MotionAllowed(bool keyboard, bool visible, bool active,
        bool lite, bool excluded, bool systemMotion)
        => keyboard && visible && active && !lite && !excluded && systemMotion;
    internal sealed class SpotlightPaint
    {
        readonly RadialGradientBrush rim;
        readonly Pen edge, soft;
        /// <summary>
        /// Builds a radial fade in absolute units with a 200-unit radius: full alpha at the centre,
        /// 42 percent at half radius and transparent at the edge; alpha 0xCA gives 84 at the middle
        /// stop after truncation.
        /// </summary>
        private static RadialGradientBrush Wash(byte alpha, byte red, byte green, byte blue)
        {
            var brush = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute,
                RadiusX = 200, RadiusY = 200 };
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(alpha, red, green, blue), 0));
            brush.GradientStops.Add(new GradientStop(
                Color.FromArgb((byte)(alpha * 0.42), red, green, blue), 0.5));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, red, green, blue), 1));
            // Only the stops are frozen, so the brush itself stays mutable and Move can shift its
            // centre later.
            brush.GradientStops.Freeze();
            return brush;
        }
        readonly RadialGradientBrush fill = Wash(46, 223, 71, 127);
        readonly RadialGradientBrush halo = Wash(0x2B, 0xF0, 0x54, 0x8E);
        /// <summary>
        /// Fill and halo use fixed colours; only the rim follows the highlight colour passed in.
        /// </summary>
        public SpotlightPaint(Color highlight)
        {
            rim = Wash(0xCA, highlight.R, highlight.G, highlight.B);
            edge = new(rim, 1.25);
            soft = new(halo, 4);
        }
        Point? last;
        /// <summary>
        /// All three brushes are recentred together on the point; an unchanged point skips the
        /// work.
        /// </summary>
        internal void Move(Point at)
        {
            if (last == at) return;
            rim.Center = rim.GradientOrigin = fill.Center = fill.GradientOrigin =
                halo.Center = halo.GradientOrigin = at;
            last = at;
        }
        internal void Draw(DrawingContext dc, Size size, Point at, bool round,
            SelectorRailLayout? layout, Brush railBrush, Brush? keyboardInk = null)
        {
            // Anything four units or smaller in either dimension draws nothing, which also keeps
            // the inset rectangles below from getting a negative size.
            if (size.Width <= 4 || size.Height <= 4) return;
            Move(at);
            if (!round)
            {
                if (layout is not { } rail) return;
                var top = new Rect(rail.Left, rail.Top, rail.Right - rail.Left, rail.Thickness);
                var bottom = new Rect(rail.Left, rail.Bottom, rail.Right - rail.Left, rail.Thickness);
                foreach (var line in new[] { top, bottom })
                {
                    // Each rail is painted in layers: the base rail brush, then the
                    // pointer-centred rim, then the keyboard ink when one is given.
                    dc.DrawRectangle(railBrush, null, line);
                    dc.DrawRectangle(rim, null, line);
                    if (keyboardInk is not null) dc.DrawRectangle(keyboardInk, null, line);
                }
                return;
            }
            // Half the shorter side rounds the ends fully; a 120 by 40 element gets radius 20,
            // which makes a pill.
            double radius = Math.Min(size.Width, size.Height) * 0.5;
            dc.DrawRoundedRectangle(fill,
                null, new Rect(size), radius, radius);
            dc.DrawRoundedRectangle(null, soft,
                new Rect(2, 2, size.Width - 4, size.Height - 4), Math.Max(0, radius - 2), Math.Max(0, radius - 2));
            // Insetting by half of the 1.25 pen width keeps the whole stroke inside the bounds;
            // Math.Max stops the radii from going below zero.
            dc.DrawRoundedRectangle(null, edge,
                new Rect(0.625, 0.625, size.Width - 1.25, size.Height - 1.25),
                Math.Max(0, radius - 0.625), Math.Max(0, radius - 0.625));
        }
    }
    /// <summary>
    /// Animated from -1 to 1 and used as the halo gradient's relative transform, so the bright
    /// centre slides one full width to either side.
    /// </summary>
    private readonly TranslateTransform travel = new();
    private UIElement? owner;
    private Window? window;
    /// <summary>
    /// Lazily built halo pen and rail ink; both share travel, so one animation moves them all.
    /// </summary>
    private Pen? railHalo;
    private Brush? thinHalo;
    private bool moving, keyboardHalo;
    private Point? pointer;
    private SpotlightPaint? paint;
    private readonly RailPlacement placement;

    public SelectorSpotlight()
    {
        placement = new(this);
        // Not hit-testable or focusable, so the overlay never takes mouse input or focus from the
        // selector beneath it.
        IsHitTestVisible = false;
        Focusable = false;
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        IsVisibleChanged += (_, _) =>
        { if (IsLoaded && IsVisible) Attach(); else Detach(); };
    }
    private void WindowChanged(object? sender, EventArgs e) => UpdateHalo();
    private void SystemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation)) UpdateHalo(); }
    /// <summary>
    /// The halo shows in keyboard mode when the spotlight is visible, its window is active and it
    /// is not excluded; motion also needs Lite off and client-area animation on.
    /// </summary>
    private void UpdateHalo()
    {
        bool intent = owner is not null && Home.GetKeyboardMode(owner);
        bool shown = owner is not null && IsVisible;
        bool focused = window?.IsActive ?? false;
        bool excluded = GetHaloExcluded(this);
        bool wanted = intent && shown && focused && !excluded;
        if (keyboardHalo != wanted) { keyboardHalo = wanted; InvalidateVisual(); }

        bool move = MotionAllowed(intent, shown, focused, GetLite(this), excluded,
            SystemParameters.ClientAreaAnimation);
        // The animation is started or stopped only on a change, so repeated calls do not restart
        // the loop.
        if (moving == move) return;
        moving = move;
        if (!moving)
        {
            // Passing null removes the running animation and returns the offset to its base value.
            travel.BeginAnimation(TranslateTransform.XProperty, null);
            return;
        }
        var loop = new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(3))
        { RepeatBehavior = RepeatBehavior.Forever };
        travel.BeginAnimation(TranslateTransform.XProperty, loop);
    }
    private Brush HaloBrush()
    {
        var moving = new LinearGradientBrush { StartPoint = new(0, 0.5), EndPoint = new(1, 0.5),
            RelativeTransform = travel };
        static Color Wash(byte a) => Color.FromArgb(a, 0x9D, 0x1A, 0x25);
        moving.GradientStops.Add(new(Wash(0), 0));
        moving.GradientStops.Add(new(Wash(0x64), 0.29));
        moving.GradientStops.Add(new(Wash(0xC3), 0.50));
        moving.GradientStops.Add(new(Wash(0x64), 0.71));
        moving.GradientStops.Add(new(Wash(0), 1));
        moving.GradientStops.Freeze();
        return moving;
    }
    private Pen Halo() => new(HaloBrush(), 6)
    { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
    private void TrackGeometry()
    {
        if (IsLoaded && IsVisible && !GetRound(this))
            placement.Start();
        else
            placement.Stop();
    }
    private void Attach()
    {
        if (!IsVisible || !IsLoaded || owner is not null) return;
        // Works only inside a control template: the templated parent control is the body, and the
        // owner is that body's templated parent, the element its adorner decorates, or its logical
        // parent, in that order.
        if (TemplatedParent is not Control body) return;
        owner = body.TemplatedParent as UIElement ??
            (VisualTreeHelper.GetParent(body) as Adorner)?.AdornedElement ??
            body.Parent as UIElement;
        if (owner is null) return;
        // Registered with handledEventsToo, so moves that other handlers mark as handled still
        // move the spotlight.
        owner.AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(Move), true);
        window = GetOwnerWindow(this) ?? Window.GetWindow(owner);
        if (window is not null)
        {
            window.Activated += WindowChanged;
            window.Deactivated += WindowChanged;
        }
        // This is a static event, so Detach must unsubscribe or the static handler list keeps this
        // element alive.
        SystemParameters.StaticPropertyChanged += SystemChanged;
        Sync();
        TrackGeometry();
    }
    private void Detach()
    {
        placement.Stop();
        if (window is not null)
        {
            window.Activated -= WindowChanged;
            window.Deactivated -= WindowChanged;
            window = null;
        }
        SystemParameters.StaticPropertyChanged -= SystemChanged;
        // Removal works with a new delegate because delegates compare equal by target and method.
        owner?.RemoveHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(Move));
        owner = null;
        // With the owner cleared, UpdateHalo turns both the halo and its animation off.
        SetPointer(null);
        UpdateHalo();
    }
    private void Sync()
    {
        // The pointer is tracked only while the mouse is over the owner outside keyboard mode;
        // otherwise Center falls back to the middle.
        SetPointer(owner is { IsMouseOver: true } && !Home.GetKeyboardMode(owner) ? Mouse.GetPosition(this) : null);
        UpdateHalo();
    }
    private void Move(object? sender, MouseEventArgs e)
    {
        if (owner is not null && !Home.GetKeyboardMode(owner) && owner.IsMouseOver)
            SetPointer(e.GetPosition(this));
    }
    private void SetPointer(Point? p)
    {
        if (pointer == p) return;
        pointer = p;
        // The unfrozen brushes already sit in the rendered drawing, so recentring them updates the
        // screen without another OnRender.
        paint?.Move(Center);
    }
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (owner is not null && (e.Property == Home.KeyboardModeProperty ||
            e.Property == LiteProperty || e.Property == HaloExcludedProperty)) Sync();
        if (e.Property == RoundProperty && IsLoaded) TrackGeometry();
    }
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // A new size can move the fallback centre and the pointer's relative position, so the
        // pointer is read again.
        if (owner is not null) Sync();
    }
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        InvalidateVisual();
    }
    internal Point Center => pointer ?? new(RenderSize.Width * .5, RenderSize.Height * .5);
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        bool round = GetRound(this);
        (paint ??= new(HighlightColor)).Draw(dc, RenderSize, Center, round,
            round ? null : placement.Layout(), RailBrush,
            round || !keyboardHalo ? null : thinHalo ??= HaloBrush());
        // The extra halo lines are only for the round shape; rails take the keyboard ink inside
        // Draw instead.
        if (!round || !keyboardHalo || ActualWidth <= 8 || ActualHeight <= 8) return;
        var pen = railHalo ??= Halo();
        // The line ends stay clear of the edges by 2 percent of the width, but at least 4: width
        // 300 gives lines from 6 to 294, and width 100 from 4 to 96.
        double margin = Math.Max(4, ActualWidth * .02);
        dc.DrawLine(pen, new(margin, 2), new(ActualWidth - margin, 2));
        dc.DrawLine(pen, new(margin, ActualHeight - 2),
            new(ActualWidth - margin, ActualHeight - 2));
    }
}
