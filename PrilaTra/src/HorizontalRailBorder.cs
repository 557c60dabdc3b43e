using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrilaTra;

/// <summary>A Border whose BorderBrush paints only a one-unit rail along the top and bottom edges.
/// The rails are drawn over the child instead of insetting it, so the child keeps the whole area
/// (layout does not move when a brush comes or goes) and pointer input passes through them to it.</summary>
public class HorizontalRailBorder : Border
{
    // Not hit-testable, so a probe on a rail reaches the content beneath it.
    sealed class Rails : DrawingVisual
    {
        protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) => null;
        protected override GeometryHitTestResult? HitTestCore(GeometryHitTestParameters hitTestParameters) => null;
    }

    readonly Rails rails = new();

    public HorizontalRailBorder() => AddVisualChild(rails);

    // The rails come after the child so they render on top of it.
    protected override int VisualChildrenCount => base.VisualChildrenCount + 1;
    protected override Visual GetVisualChild(int index) => index == base.VisualChildrenCount ? rails : base.GetVisualChild(index);

    // BorderBrush and size changes both call OnRender, so the rails are redrawn there.
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        using var rail = rails.RenderOpen();
        var brush = BorderBrush;
        var size = RenderSize;
        if (brush == null || size.Width <= 0 || size.Height <= 0) return;
        double height = Math.Min(1, size.Height);
        rail.DrawRectangle(brush, null, new Rect(0, 0, size.Width, height));
        rail.DrawRectangle(brush, null, new Rect(0, size.Height - height, size.Width, height));
    }
}
