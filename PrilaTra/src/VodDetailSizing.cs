/*
 * Sizes a detail-view rail from the available width and height.
 */
namespace PrilaTra;
static class VodDetailSizing
{
    internal const double ActionHeight = 34, ActionGap = 4;
    internal static double RailWidth(double width, double height)
    {
        const double rows = 2;
        double byHeight = (height - 152 - rows * (ActionHeight + ActionGap)) / 1.5;
        // A 1280x720 window gives 281.6. The 0.32 cap can undercut the 144 floor, so a width of
        // 400 gives 128.
        return Math.Min(width * 0.32, Math.Clamp(Math.Min(width * 0.22, byHeight), 144, 300));
    }
}
