using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra;

// Decorative wiring drawn behind a set of port panels. It is hit test silent,
// so it never steals a click. Animation runs only while the element is loaded
// and visible, motion is not reduced and client area animation is enabled.
sealed class GatewayFlow : FrameworkElement
{
    static readonly Pen[] wires =
    {
        PenOf(52, 97, 85, 101, 0.8), PenOf(69, 135, 107, 125, 1), PenOf(96, 177, 130, 148, 1)
    };
    static readonly SolidColorBrush pulse = Solid(168, 225, 203, 212);
    static readonly SolidColorBrush glow = Solid(52, 212, 87, 138);
    static readonly SolidColorBrush hot = Solid(239, 255, 202, 221);
    static readonly RadialGradientBrush wash = Wash();

    readonly IList<Grid> ports;
    readonly bool lite;
    readonly DispatcherTimer timer;
    readonly Stopwatch time = new();
    DrawingGroup scene;
    FeedTrace[] traces = Array.Empty<FeedTrace>();
    int active = -1;

    static SolidColorBrush Solid(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    static Pen PenOf(byte a, byte r, byte g, byte b, double w)
    {
        var pen = new Pen(Solid(a, r, g, b), w);
        pen.Freeze();
        return pen;
    }

    static RadialGradientBrush Wash()
    {
        var brush = new RadialGradientBrush(Color.FromRgb(24, 13, 23), Colors.Black) { Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5), RadiusX = 0.68, RadiusY = 0.68 };
        brush.Freeze();
        return brush;
    }

    internal GatewayFlow(IList<Grid> hosts, bool lowMotion)
    {
        ports = hosts;
        lite = lowMotion;
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        // Render priority at 48 ms gives about 21 redraws a second; each tick only invalidates,
        // and OnRender reads the stopwatch.
        timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(48) };
        timer.Tick += (_, _) => InvalidateVisual();
        // Rewire first so traces exist before the timer starts drawing pulses.
        Loaded += (_, _) => { Rewire(); Sync(); };
        Unloaded += (_, _) => { timer.Stop(); time.Stop(); };
        IsVisibleChanged += (_, _) => Sync();
        SizeChanged += (_, _) => Rewire();
    }

    /// <summary>
    /// No automation peer, so screen readers ignore this purely decorative element.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => null;

    /// <summary>
    /// Stopwatch and timer start and stop together, so the pulse clock only runs while frames are
    /// drawn.
    /// </summary>
    void Sync()
    {
        // Reduced motion from the caller and the system animation setting both keep the view
        // still.
        if (IsLoaded && IsVisible && !lite && SystemParameters.ClientAreaAnimation)
        {
            time.Start();
            timer.Start();
        }
        else
        {
            timer.Stop();
            time.Stop();
        }
    }

    // The pulses of the active port are drawn highlighted; the rest stay dim.
    internal void Light(int index)
    {
        // Skipping an unchanged index avoids a needless redraw.
        if (index == active)
        {
            return;
        }

        active = index;
        InvalidateVisual();
    }

    internal IReadOnlyList<FeedTrace> Traces => traces;

    // Measures every port relative to this element and rebuilds the wires.
    // A port that is not loaded or lives in another presentation source is
    // passed on as an empty port, so it gets no wires.
    internal void Rewire()
    {
        // Before loading, TranslatePoint has no common tree to measure in, so the old traces are
        // kept.
        if (!IsLoaded || ports.Count == 0)
        {
            return;
        }

        var measured = new List<FlowPort>(ports.Count);
        foreach (var host in ports)
        {
            // An empty port keeps its slot in the list so trace Port indices still match the index
            // passed to Light.
            if (!host.IsLoaded || PresentationSource.FromVisual(host) != PresentationSource.FromVisual(this))
            {
                // A default FlowPort has zero width and height, which Build skips.
                measured.Add(default);
                continue;
            }

            var at = host.TranslatePoint(new Point(0, 0), this);
            measured.Add(new FlowPort(at.X, at.Y, host.ActualWidth, host.ActualHeight));
        }

        traces = GatewayWiring.Build(ActualWidth, ActualHeight, measured);

        var group = new DrawingGroup();
        using (var drawing = group.Open())
        {
            for (var index = 0; index < traces.Length; index++)
            {
                var trace = traces[index];
                var geometry = new StreamGeometry();
                using (var figure = geometry.Open())
                {
                    figure.BeginFigure(P(trace.Start), false, false);
                    figure.BezierTo(P(trace.Bend1), P(trace.Bend2), P(trace.End), true, true);
                }

                geometry.Freeze();
                // Pens cycle by trace index, so with fourteen traces per port the three wire tints
                // alternate along each fan.
                drawing.DrawGeometry(null, wires[index % 3], geometry);
            }
        }

        // Frozen so OnRender can draw the same cached scene every tick without rebuilding
        // geometry.
        group.Freeze();
        scene = group;
        InvalidateVisual();
    }

    static Point P(FlowPoint pt) => new(pt.X, pt.Y);

    protected override void OnRender(DrawingContext dc)
    {
        var bounds = new Rect(RenderSize);
        dc.DrawRectangle(wash, null, bounds);
        if (scene != null)
        {
            dc.DrawDrawing(scene);
        }

        // Each pulse moves along its trace by its own phase and speed.
        var seconds = time.Elapsed.TotalSeconds;
        foreach (var trace in traces)
        {
            // The modulo wraps the pulse back to the start; Elapsed only advances while the
            // stopwatch runs, so a paused view resumes where it stopped.
            var t = (trace.Phase + seconds * trace.Speed) % 1d;
            var point = P(trace.At(t));
            var lit = trace.Port == active;

            if (lit)
            {
                dc.DrawEllipse(glow, null, point, 3.8, 3.8);
            }

            dc.DrawEllipse(lit ? hot : pulse, null, point, lit ? 1.75 : 1.1, lit ? 1.75 : 1.1);
        }
    }
}

readonly record struct FlowPoint(double X, double Y);

// Pixels supplied by the caller's own Grid.TranslatePoint. Kept free of
// VisualTreeHelper so the geometry remains a pure, testable function.
readonly record struct FlowPort(double Left, double Top, double Width, double Height);

// A cubic Bezier from one port edge to the top or bottom edge of the
// element, with the phase and speed of the pulse that travels along it.
readonly record struct FeedTrace(int Port, FlowPoint Start, FlowPoint Bend1, FlowPoint Bend2, FlowPoint End, double Phase, double Speed)
{
    internal FlowPoint At(double t)
    {
        var u = 1d - t;
        var w1 = u * u * u;
        var w2 = 3 * u * u * t;
        var w3 = 3 * u * t * t;
        var w4 = t * t * t;
        return new FlowPoint(
            w1 * Start.X + w2 * Bend1.X + w3 * Bend2.X + w4 * End.X,
            w1 * Start.Y + w2 * Bend1.Y + w3 * Bend2.Y + w4 * End.Y);
    }
}

// Builds fourteen traces per measured port: seven leave its top edge and
// seven its bottom edge.
static class GatewayWiring
{
    internal static FeedTrace[] Build(double width, double height, IReadOnlyList<FlowPort> ports)
    {
        // Below one pixel, or with no ports, there is nothing to draw.
        if (width < 1 || height < 1 || ports.Count == 0)
        {
            return Array.Empty<FeedTrace>();
        }

        var traces = new List<FeedTrace>(ports.Count * 14);
        for (var port = 0; port < ports.Count; port++)
        {
            var measured = ports[port];
            // Ports without size get no wires, but others keep their index-based share of the
            // width.
            if (measured.Width <= 0 || measured.Height <= 0)
            {
                continue;
            }

            // Fan across the middle of the port (23%..77% of its width) so
            // seven wires a side still read as a family.
            for (var wire = 0; wire < 14; wire++)
            {
                var slot = wire / 2;
                // Even wires leave the top edge and odd wires the bottom, so each slot has one of
                // each.
                var top = (wire & 1) == 0;
                // The slot centre as a fraction of the fan, from 0.5/7 up to 6.5/7.
                var f = (slot + 0.5d) / 7;
                var sx = measured.Left + measured.Width * (0.23 + 0.54 * f);
                var sy = top ? measured.Top : measured.Top + measured.Height;
                var sign = top ? -1 : 1;

                // Top wires end on the top edge and bottom wires on the bottom
                // edge, spread across this port's share of the width.
                var endY = top ? 0d : height;
                var pitch = width / ports.Count;
                // Top wires map f left to right inside the port's column and bottom wires mirror
                // it, so with 2 ports and f = 0.5/7 a top wire of port 1 ends at (1 + 0.071) / 2 *
                // width.
                var ex = Math.Clamp((port + (top ? f : 1 - f)) / ports.Count * width, 0, width);

                // The first handle sits straight out from the start at a height
                // that grows with the slot; the second sits back from the end.
                var rising = Math.Max(1, Math.Abs(endY - sy));
                var c1x = sx;
                var c1y = sy + sign * rising * (0.22 + 0.16 * f);
                // Clamped to 5% past either side so the second handle may lean slightly beyond the
                // element, while the end point itself stays inside.
                var c2x = Math.Clamp(ex + (f - 0.5) * pitch * 0.55, -0.05 * width, width * 1.05);
                var c2y = endY - sign * rising * 0.21;

                // Stagger phases and speeds deterministically so the pulses do
                // not all move in step.
                traces.Add(new FeedTrace(
                    port,
                    new FlowPoint(sx, sy),
                    new FlowPoint(c1x, c1y),
                    new FlowPoint(c2x, c2y),
                    new FlowPoint(ex, endY),
                    (port * 43 + wire * 19) % 113 / 113d,
                    0.075 + (port * 13 + wire * 7) % 17 * 0.0035));
            }
        }

        return traces.ToArray();
    }
}

sealed record HistoryImage(string Address, string File);

sealed record ArtTarget(string Id, string Name, string Group);
