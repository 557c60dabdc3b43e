using System.Runtime.CompilerServices;
using LibVLCSharp.Shared;
using PrilaTra.Desktop;

namespace PrilaTra.Tests.Desktop;

public class PlaybackSessionTests
{
    // The engine's native library is not here: a media object that is never opened stands in.
    static Media Unopened() => (Media)RuntimeHelpers.GetUninitializedObject(typeof(Media));

    [Fact]
    public void A_retune_hands_back_the_old_media_and_only_the_new_generation_is_current()
    {
        var session = new PlaybackSession(null!);
        Media? announced = null;
        session.ActiveMediaChanged += (_, media) => announced = media;
        var first = Unopened(); var second = Unopened();

        session.Set(first, new PlaybackRequest("1", "News", "account", 1));
        Assert.Same(first, announced);
        // As the window retunes: clear, then the next generation. Between the two nothing is
        // current, so a health sample of generation 1 finds no request of its own.
        Assert.Same(first, session.Clear());
        Assert.Null(session._activeRequest);
        Assert.False(session.IsAttached);

        session.Set(second, new PlaybackRequest("2", "Sport", "account", 2));
        Assert.Equal(2, session._activeRequest!.Generation);
        Assert.Same(second, session._activeMedia);
        Assert.Same(second, announced);
    }
}
