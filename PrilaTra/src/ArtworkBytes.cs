/*
 * Caches downloaded byte arrays by key, runs at most one fetch per key at a time, and caps how
 * many fetches run at once with a semaphore. Get first checks the warm map. On a miss it joins the
 * key's running Flight or starts one, and counts itself as a reader. If the last reader leaves
 * before the fetch ends, the flight is dropped and its token cancelled. When a fetch finishes, the
 * result (null included) goes into the warm map, oldest entries first evicted to stay under 192
 * entries and the byte budget.
 */
using System.Buffers;
using System.Collections.Concurrent;

namespace PrilaTra;
internal sealed class ArtworkBytes
{
    /// <summary>
    /// One in-flight fetch shared by every caller waiting on the same key; Life is disposed by the
    /// fetch itself once Done is set.
    /// </summary>
    private sealed class Flight
    {
        public int Readers;
        public bool Done;
        public System.Threading.Tasks.Task<byte[]?>? Job;
        public readonly CancellationTokenSource Life = new();
    }
    private readonly SemaphoreSlim slots;
    private readonly object sync = new();
    private readonly Dictionary<string, Flight> pending = new();
    /// <summary>
    /// At is the Environment.TickCount64 of the last store or hit, used both for null expiry and
    /// oldest-first eviction.
    /// </summary>
    private readonly Dictionary<string, (byte[]? Data, long At)> warm = new();
    private readonly int limit;
    private long size;
    /// <summary>
    /// The default budget is 32 MiB of cached bytes.
    /// </summary>
    internal ArtworkBytes(int workers = 6, int budget = 33_554_432) { slots = new(workers); limit = budget; }
    internal long EncodedSize { get { lock (sync) return size; } }
    internal void Clear() { lock (sync) { warm.Clear(); size = 0; foreach (var flight in pending.Values.ToArray()) flight.Life.Cancel(); pending.Clear(); } }
    internal bool TryGet(string key, out byte[]? data)
    {
        lock (sync)
        {
            // A null entry is a remembered failure and counts as a hit only for 30 seconds;
            // non-null entries never expire by age.
            if (warm.TryGetValue(key, out var value) && (value.Data != null || Environment.TickCount64 - value.At < 30000))
            {
                data = value.Data;
                // A hit refreshes the timestamp so frequently read entries survive eviction
                // longest.
                if (data != null) warm[key] = (data, Environment.TickCount64);
                return true;
            }
        }
        data = null;
        return false;
    }
    internal async Task<byte[]?> Get(string key, Func<CancellationToken, Task<byte[]?>> fetch, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Flight flight;
        lock (sync)
        {
            if (TryGet(key, out var cached))
            {
                return cached;
            }
            if (!pending.TryGetValue(key, out flight!))
            {
                pending[key] = flight = new Flight();
                // The fetch runs on the thread pool, so its finally block can take the lock after
                // this caller releases it.
                flight.Job = Task.Run(() => Execute(flight));
            }
            flight.Readers++;
        }
        // Cancelling ct only stops this caller's wait; the shared job keeps going while other
        // readers remain.
        try { return await flight.Job!.WaitAsync(ct).ConfigureAwait(false); }
        finally
        {
            lock (sync)
            {
                // Done guards against cancelling a source that Execute has already disposed.
                if (--flight.Readers == 0 && !flight.Done)
                {
                    // Removed only if it is still this flight, since Clear or a finished fetch may
                    // have replaced it.
                    if (pending.GetValueOrDefault(key) == flight) pending.Remove(key);
                    flight.Life.Cancel();
                }
            }
        }
        async Task<byte[]?> Execute(Flight work)
        {
            var token = work.Life.Token;
            bool entered = false;
            byte[]? result = null;
            try
            {
                await slots.WaitAsync(token).ConfigureAwait(false);
                entered = true;
                result = await fetch(token).ConfigureAwait(false);
                return result;
            }
            catch (Exception) when (!token.IsCancellationRequested) { return null; }
            finally
            {
                if (entered) slots.Release();
                lock (sync)
                {
                    // A flight no longer registered (after Clear or abandonment) stores nothing,
                    // so stale bytes cannot reappear after Clear.
                    if (pending.GetValueOrDefault(key) == work)
                    {
                        pending.Remove(key);
                        // A single result larger than the whole budget is returned but never
                        // cached.
                        if (!token.IsCancellationRequested && (result == null || result.Length <= limit))
                        {
                            // Example: limit 32 MiB, size 30 MiB, a 4 MiB result evicts oldest
                            // entries until size plus 4 MiB fits.
                            while (warm.Count > 0 && (warm.Count >= 192 || size + (result?.Length ?? 0) > limit))
                            {
                                var old = warm.MinBy(x => x.Value.At);
                                warm.Remove(old.Key);
                                size -= old.Value.Data?.Length ?? 0;
                            }
                            warm[key] = (result, Environment.TickCount64);
                            size += result?.Length ?? 0;
                        }
                    }
                    work.Done = true;
                    work.Life.Dispose();
                }
            }
        }
    }
}
