/*
 * Computes window rectangles in integer pixels: the part of a window's client area that lies
 * inside a bounding rectangle, and a window of a given DIP size scaled and centered in that
 * rectangle.
 */
namespace PrilaTra;

internal static class StartupWindowBounds
{
    internal static (int X, int Y, int Width, int Height) VisibleClient(
        int x, int y, int width, int height, int left, int top, int right, int bottom)
    {
        // Offsets are relative to the window origin and clamped to its size; e.g. x=100,
        // width=800, left=50, right=600 gives offset 0 and width 500.
        var offsetX = Math.Clamp(left - x, 0, width);
        var offsetY = Math.Clamp(top - y, 0, height);
        return (offsetX, offsetY,
            Math.Max(0, Math.Min(width, right - x) - offsetX),
            Math.Max(0, Math.Min(height, bottom - y) - offsetY));
    }

    internal static (int X, int Y, int Width, int Height) Center(
        int left, int top, int right, int bottom, double scaleX, double scaleY, double widthDip, double heightDip)
    {
        // Clamping keeps the size between 1 pixel and the area, e.g. 1000 DIP at scale 1.5 in a
        // 1280-wide area gives 1280; Math.Clamp throws if the area is under 1 pixel.
        var width = Math.Clamp((int)Math.Round(widthDip * scaleX), 1, right - left);
        var height = Math.Clamp((int)Math.Round(heightDip * scaleY), 1, bottom - top);
        return (left + (right - left - width) / 2, top + (bottom - top - height) / 2, width, height);
    }
}
