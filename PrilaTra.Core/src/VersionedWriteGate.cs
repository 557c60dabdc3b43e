namespace PrilaTra.Core;

/// <summary>
/// Orders the writes of one file: each write reserves a revision first, and a write whose revision
/// was overtaken by a later Reserve is skipped, so older data never lands over newer data.
/// </summary>
public sealed class VersionedWriteGate
{
    readonly object gate = new();
    long reserved;

    public T Read<T>(Func<T> read) { lock (gate) return read(); }

    public long Reserve() => Interlocked.Increment(ref reserved);

    public bool IsCurrent(long revision) => Interlocked.Read(ref reserved) == revision;

    public void Commit(long revision, Action write)
    {
        lock (gate) if (IsCurrent(revision)) write();
    }
}
