using System.Globalization;
using LibVLCSharp.Shared;
using PrilaTra.Core;

namespace PrilaTra.Desktop;

/// <summary>
/// One tune as the window asked for it. Generation is the window's tune counter at that moment, so
/// events, health samples and progress saves of an older tune can tell they no longer belong to
/// the one playing. The shell reads ChannelId, ChannelName, AccountId and Generation by name.
/// </summary>
internal sealed record PlaybackRequest(string ChannelId, string ChannelName, string AccountId, long Generation);

/// <summary>What the window plays now; the shell reads both members by name.</summary>
internal sealed class PlaybackState
{
    public Channel? PlayingChannel { get; set; }
    internal PlaybackRequest? _activeRequest;
}

/// <summary>
/// The tuner over the window's MediaPlayer: the media handed to the player and the request it
/// belongs to. Both change together under _gate, so a reader holding the gate (live health, the
/// shell's video tools) never pairs one tune's media with another tune's request.
/// </summary>
internal sealed class PlaybackSession : IDisposable
{
    internal readonly object _gate = new();
    internal Media? _activeMedia;
    internal PlaybackRequest? _activeRequest;
    // Set only while a media is active, so the shell's "this player, this media" check fails
    // between tunes.
    internal MediaPlayer? _activePlayer;
    private readonly MediaPlayer player;

    /// <summary>
    /// A resume point the shell sets just before it asks for a tune: the next media opens there,
    /// rather than seeking once it plays. It applies to that one tune only.
    /// </summary>
    public long? StartAtMs;

    /// <summary>
    /// Raised with each new media before it is played, so options added by listeners (the
    /// shell's subtitle style) still take effect.
    /// </summary>
    public event EventHandler<Media>? ActiveMediaChanged;

    public bool IsAttached { get { lock (_gate) return _activeMedia is not null; } }
    public bool IsPlaying { get { lock (_gate) return _activePlayer?.IsPlaying == true; } }

    internal PlaybackSession(MediaPlayer player) => this.player = player;

    internal void Set(Media media, PlaybackRequest request)
    {
        var start = StartAtMs; StartAtMs = null;
        if (start is > 0) media.AddOption($":start-time={(start.Value / 1000d).ToString("0.###", CultureInfo.InvariantCulture)}");
        lock (_gate) { _activeMedia = media; _activeRequest = request; _activePlayer = player; }
        ActiveMediaChanged?.Invoke(this, media);
    }

    /// <summary>
    /// Drops the active pair and hands back its media. The caller disposes it only after the
    /// player has stopped, since the engine may still be reading it.
    /// </summary>
    internal Media? Clear()
    {
        lock (_gate)
        {
            var old = _activeMedia;
            _activeMedia = null; _activeRequest = null; _activePlayer = null;
            return old;
        }
    }

    public void Dispose() => Clear()?.Dispose();
}
