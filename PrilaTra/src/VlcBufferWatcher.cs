/*
 * Tracks whether a MediaPlayer is buffering or recently was. Each cache report under 99.5% stamps
 * the time and sets a flag, which a full cache or the Playing event clears. During compares that
 * stamp with a caller's Environment.TickCount64 value.
 */
using LibVLCSharp.Shared;
namespace PrilaTra;
sealed class VlcBufferWatcher : IDisposable
{
    readonly MediaPlayer player; long entered; int buffering;
    internal VlcBufferWatcher(MediaPlayer player)
    {
        this.player = player;
        player.Buffering += Buffer;
        player.Playing += Playing;
    }
    void Buffer(object? sender, MediaPlayerBufferingEventArgs e)
    {
        if (!float.IsFinite(e.Cache)) return;
        if (e.Cache < 99.5f) { Interlocked.Exchange(ref entered, Environment.TickCount64); Volatile.Write(ref buffering, 1); }
        else Volatile.Write(ref buffering, 0);
    }
    void Playing(object? sender, EventArgs e) => Volatile.Write(ref buffering, 0);
    internal bool During(long since) => Volatile.Read(ref buffering) != 0 || Volatile.Read(ref entered) > since;
    public void Dispose()
    {
        try { player.Buffering -= Buffer; player.Playing -= Playing; }
        catch (ObjectDisposedException) { }
    }
}
