/*
 * Maps a width by height box through scale and offset into device space, snaps its edges inward to
 * whole device pixels, and maps them back to canonical units. It returns null for non-finite,
 * degenerate or too-small results.
 */
using System.Text.Json;

namespace PrilaTra;

internal readonly record struct SelectorRailLayout(
    double Left,
    double Top,
    double Right,
    double Bottom,
    double Thickness);

internal static class SelectorRailGeometry {
    internal static SelectorRailLayout? Create(
        double width,
        double height,
        double scaleX,
        double scaleY,
        double offsetX,
        double offsetY) {
        // Near-zero scales are rejected because they become divisors below.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0d ||
            height <= 0d || !double.IsFinite(scaleX) || !double.IsFinite(scaleY) ||
            Math.Abs(scaleX) < 1e-9d || Math.Abs(scaleY) < 1e-9d ||
            !double.IsFinite(offsetX) || !double.IsFinite(offsetY))
            return null;
        double right = offsetX + width * scaleX;
        double bottom = offsetY + height * scaleY;
        if (!double.IsFinite(right) || !double.IsFinite(bottom)) return null;

        // Snaps values within 1e-7 of an integer, so 2.9999999999 floors to 3 rather than losing a
        // pixel.
        static double Integral(double n) {
            double rounded = Math.Round(n);
            return Math.Abs(n - rounded) < 1e-7d ? rounded : n;
        }

        double clipLeft = Math.Ceiling(Integral(Math.Min(offsetX, right)));
        double clipRight = Math.Floor(Integral(Math.Max(offsetX, right)));
        double clipTop = Math.Ceiling(Integral(Math.Min(offsetY, bottom)));
        double clipBottom = Math.Floor(Integral(Math.Max(offsetY, bottom)));
        // Needs one device pixel of width and two of height, because one row is removed below.
        if (clipRight - clipLeft < 1d || clipBottom - clipTop < 2d) return null;

        double leftCanonical = (clipLeft - offsetX) / scaleX;
        double rightCanonical = (clipRight - offsetX) / scaleX;
        double topCanonical = (clipTop - offsetY) / scaleY;
        double bottomCanonical = (clipBottom - offsetY) / scaleY;
        // One device pixel in canonical units is trimmed from Bottom; e.g. scaleY 2 gives
        // thickness 0.5.
        double deviceUnitY = 1d / Math.Abs(scaleY);
        return new SelectorRailLayout(
            Math.Min(leftCanonical, rightCanonical),
            Math.Min(topCanonical, bottomCanonical),
            Math.Max(leftCanonical, rightCanonical),
            Math.Max(topCanonical, bottomCanonical) - deviceUnitY,
            deviceUnitY);
    }
}
