namespace PrilaTra;

/// <summary>
/// What the filter page's observer needs from a folder's metadata queue: how much is left, whether
/// published facts changed, and one bounded batch of work that says how long to wait before the
/// next (Timeout.InfiniteTimeSpan when nothing more is expected).
/// </summary>
internal interface IFilterMetadataQueue
{
    int Pending { get; }
    int Revision { get; }
    bool Deferred { get; }
    TimeSpan Process(int limit);
}
