/*
 * Turns a saved video size mode into a VideoLayout for a viewport. Effective takes the first
 * recognisable mode from the content key, then the series key, then the global setting, and falls
 * back to Auto. Resolve gives the ratio modes a forced aspect and gives Fill screen or Zoom a
 * scale.
 */
namespace PrilaTra;
// Normalized vout settings: Auto means only a source ratio/user scale; fill modes
// replace the ratio and scale the opaque frame into or beyond its centered viewport.
readonly record struct VideoLayout(string? Aspect = null, float Scale = 0);
static class VideoSizePolicy
{
    internal static readonly string[] Modes = ["Auto", "Best fit", "Fill screen", "16:9", "4:3", "Zoom", "Stretch"];
    internal static string Definition(uint width, uint height)
    {
        // The shorter edge decides the label, so a portrait 2160x3840 frame is still 4K UHD.
        if (width == 0 || height == 0) return "";
        var shortEdge = Math.Min(width, height);
        return shortEdge >= 4320 ? "8K UHD" : shortEdge >= 2160 ? "4K UHD" : shortEdge >= 1440 ? "QHD" : shortEdge >= 1080 ? "Full HD" : shortEdge >= 720 ? "HD" : "SD";
    }
    internal static string Normalize(string value) => value switch { "Fit" => Modes[1], "Fill" => Modes[2], _ => Modes.Contains(value) ? value : null! };
    internal static string Effective(IReadOnlyDictionary<string, string> saved, string content, string series, string global) =>
        Normalize(saved.GetValueOrDefault(content)) ?? Normalize(saved.GetValueOrDefault(series)) ?? Normalize(global) ?? Modes[0];

    internal static VideoLayout? Resolve(string mode, int width, int height, VideoSource source)
    {
        string Ratio(int x, int y) => source.Rotated ? $"{y}:{x}" : $"{x}:{y}";
        if (width < 1 || height < 1) return null;
        if (mode == Modes[3]) return new(Ratio(16, 9), 0);
        if (mode == Modes[4]) return new(Ratio(4, 3), 0);
        if (mode == Modes[6]) return new(Ratio(width, height), 0);
        // Auto, Best fit and unknown modes get no aspect and scale 0.
        if (mode != Modes[2] && mode != Modes[5]) return new();
        if (source.Width == 0 || source.Height == 0) return null;
        double pixelAspect = source.SarNum > 0 && source.SarDen > 0 ? (double)source.SarNum / source.SarDen : 1;
        // Non-square pixels only enlarge the frame: a sample aspect above 1 widens it, and one
        // below 1 makes it taller.
        double storedWidth = source.Width * Math.Max(1, pixelAspect), storedHeight = source.Height / Math.Min(1, pixelAspect);
        double visibleWidth = source.Rotated ? storedHeight : storedWidth;
        double visibleHeight = source.Rotated ? storedWidth : storedHeight;
        // These are the horizontal and vertical ratios. For 1280x720 square pixels in 1920x1200
        // they are 1.5 and about 1.667, so Fill screen gives about 1.667 and Zoom gives 1.875.
        double containScale = width / visibleWidth, coverScale = height / visibleHeight;
        return new(Scale: (float)(mode == Modes[5] ? 1.25 * Math.Min(containScale, coverScale) : Math.Max(containScale, coverScale)));
    }
}
