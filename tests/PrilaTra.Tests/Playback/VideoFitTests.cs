namespace PrilaTra.Tests.Playback;

public class VideoFitTests
{
    [Fact]
    public void The_fit_mode_comes_from_the_title_then_the_series_then_the_global_choice()
    {
        var saved = new Dictionary<string, string> { ["movie"] = "Fit", ["broken"] = "Sideways", ["show"] = "Zoom" };
        Assert.Equal("Best fit", VideoSizePolicy.Effective(saved, "movie", "show", "Stretch"));
        // An unknown saved value falls through to the next level.
        Assert.Equal("Zoom", VideoSizePolicy.Effective(saved, "broken", "show", "Stretch"));
        Assert.Equal("Fill screen", VideoSizePolicy.Effective(saved, "other", "", "Fill"));
        Assert.Equal("Auto", VideoSizePolicy.Effective(saved, "other", "", "Nonsense"));
    }

    [Theory]
    [InlineData("16:9", 1920, 1080, 0u, 0u, 0u, 0u, true, "9:16", 0)]
    [InlineData("4:3", 1920, 1080, 0u, 0u, 0u, 0u, false, "4:3", 0)]
    [InlineData("Stretch", 1920, 1080, 0u, 0u, 0u, 0u, false, "1920:1080", 0)]
    [InlineData("Best fit", 1920, 1080, 1280u, 720u, 1u, 1u, false, null, 0)]
    [InlineData("Fill screen", 1920, 1200, 1280u, 720u, 1u, 1u, false, null, 1200 / 720.0)]
    [InlineData("Zoom", 1920, 1080, 1280u, 720u, 1u, 1u, false, null, 1.875)]
    // A rotated portrait source measured as stored: 1920x1080 shows as 1080x1920.
    [InlineData("Fill screen", 1200, 1920, 1920u, 1080u, 1u, 1u, true, null, 1200 / 1080.0)]
    // Anamorphic PAL, SAR 64:45, widens 720 to 1024.
    [InlineData("Fill screen", 1920, 1200, 720u, 576u, 64u, 45u, false, null, 1200 / 576.0)]
    // SAR 1:2 doubles the height instead: 1920x540 shows as 1920x1080.
    [InlineData("Fill screen", 1920, 1200, 1920u, 540u, 1u, 2u, false, null, 1200 / 1080.0)]
    public void Each_mode_resolves_to_an_aspect_or_a_scale(string mode, int width, int height,
        uint sourceWidth, uint sourceHeight, uint sarNum, uint sarDen, bool rotated, string? aspect, double scale)
    {
        var layout = VideoSizePolicy.Resolve(mode, width, height, new VideoSource(sourceWidth, sourceHeight, sarNum, sarDen, rotated));
        Assert.NotNull(layout);
        Assert.Equal(aspect, layout.Value.Aspect);
        Assert.Equal(scale, layout.Value.Scale, 4);
    }

    [Fact]
    public void No_layout_is_given_for_an_empty_viewport_or_an_unknown_source_size()
    {
        Assert.Null(VideoSizePolicy.Resolve("16:9", 0, 1080, default));
        Assert.Null(VideoSizePolicy.Resolve("Zoom", 1920, 1080, new VideoSource(0, 720, 1, 1, false)));
    }

    [Fact]
    public void The_quality_label_follows_the_shorter_edge()
    {
        Assert.Equal("Full HD", VideoSizePolicy.Definition(1080, 1920));
        Assert.Equal("4K UHD", VideoSizePolicy.Definition(3840, 2160));
        Assert.Equal("SD", VideoSizePolicy.Definition(640, 480));
        Assert.Equal("", VideoSizePolicy.Definition(0, 720));
    }

    [Theory]
    [InlineData(300, 2000, 96)]   // never more than 32 % of the width
    [InlineData(3000, 2000, 300)] // at most 300
    [InlineData(1000, 300, 144)]  // at least 144 on a short stage
    [InlineData(800, 2000, 176)]  // 22 % of the width when the height allows it
    [InlineData(2000, 600, 248)]  // the stage height less the header and two action rows of 38
    public void The_detail_rail_width_is_bounded(double width, double height, double rail) =>
        Assert.Equal(rail, VodDetailSizing.RailWidth(width, height), 6);
}
