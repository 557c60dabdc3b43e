using System.IO;
using LibVLCSharp.Shared;
using PrilaTra.Core;

namespace PrilaTra.Desktop;

/// <summary>
/// Records streams to files with players of their own, so a recording goes on while the window
/// plays something else. Each one is a row of its account's recording index (the recordings page
/// lists it), kept active while it runs and given its outcome when it ends.
/// </summary>
internal sealed class RecordingService : IDisposable
{
    private sealed record Recording(MediaPlayer Player, Media Media, string AccountId, string EntryId);
    private readonly LibVLC engine;
    private readonly Func<ConfigStore> store;
    private readonly Func<string> account;
    private readonly object gate = new(), indexGate = new();
    private readonly List<Recording> active = new();

    internal RecordingService(LibVLC engine, Func<ConfigStore> store, Func<string> account)
    {
        this.engine = engine; this.store = store; this.account = account;
    }

    public int ActiveCount { get { lock (gate) return active.Count; } }

    internal void Start(Channel item, string path)
    {
        var entry = Entry(item, path, DateTimeOffset.UtcNow);
        string owner = account();
        var media = new Media(engine, new Uri(item.Url), ":http-user-agent=PrilaTra/1.1.48", Output(entry.FilePath));
        var player = new MediaPlayer(media);
        try { Update(owner, index => index.Entries.Add(entry)); }
        catch { player.Dispose(); media.Dispose(); throw; }
        var recording = new Recording(player, media, owner, entry.Id);
        lock (gate) active.Add(recording);
        // Engine events come on its own threads, and stopping from one of them would deadlock,
        // so the player is let go on the pool.
        player.EndReached += (_, _) => { if (Remove(recording)) ThreadPool.QueueUserWorkItem(_ => End(recording, "Completed")); };
        player.EncounteredError += (_, _) => { if (Remove(recording)) ThreadPool.QueueUserWorkItem(_ => End(recording, "Failed")); };
        if (!player.Play() && Remove(recording)) End(recording, "Failed");
    }

    /// <summary>
    /// Recordings leave the count at once, so a change waiting for them can go ahead; their
    /// players stop on the pool, as the window keeps engine calls off its thread.
    /// </summary>
    internal void StopAll()
    {
        foreach (var recording in TakeAll()) ThreadPool.QueueUserWorkItem(_ => End(recording, "Stopped"));
    }

    /// <summary>
    /// The index row for a recording to path: its full path, since the recordings page opens it
    /// from wherever the program runs, and the file's own name as the title the user chose.
    /// </summary>
    internal static RecordingEntry Entry(Channel item, string path, DateTimeOffset now) => new()
    {
        Id = Guid.NewGuid().ToString("N"), ChannelName = item.Name, FilePath = Path.GetFullPath(path),
        DisplayName = Path.GetFileNameWithoutExtension(path), RequestedStartUtc = now, Status = "Recording", IsActive = true
    };

    /// <summary>
    /// The engine option that writes the stream, as received, into a transport stream file. The
    /// path is quoted, with backslashes and quotes escaped, so the option parser keeps a Windows
    /// path whole.
    /// </summary>
    internal static string Output(string path) =>
        ":sout=#std{access=file,mux=ts,dst=\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'") + "\"}";

    private bool Remove(Recording recording) { lock (gate) return active.Remove(recording); }

    private Recording[] TakeAll()
    {
        lock (gate) { var running = active.ToArray(); active.Clear(); return running; }
    }

    private void End(Recording recording, string outcome)
    {
        try { recording.Player.Stop(); }
        finally
        {
            recording.Player.Dispose(); recording.Media.Dispose();
            // The file is already closed; a row that cannot be written keeps its last state
            // rather than ending the program from a pool thread.
            try
            {
                Update(recording.AccountId, index =>
                {
                    if (index.Entries.Find(e => e.Id == recording.EntryId) is not { } entry) return;
                    entry.IsActive = false; entry.Status = entry.Outcome = outcome;
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
    }

    private void Update(string owner, Action<RecordingIndex> change)
    {
        // One lock over read, change and write, so two recordings ending together keep both rows.
        lock (indexGate)
        {
            var profile = store();
            var index = profile.LoadRecordingIndex(owner);
            change(index);
            profile.SaveRecordingIndex(owner, index);
        }
    }

    /// <summary>Stops every recording before returning: the window disposes the engine next.</summary>
    public void Dispose()
    {
        foreach (var recording in TakeAll()) End(recording, "Stopped");
    }
}
