namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// One tune from StartTune to EndTune: what was asked for, what the player showed of it, and
    /// the bookkeeping for history, series offers and playback evidence. It is nested because its
    /// freeze capture is Skin's own FreezeObservation.
    /// </summary>
    private sealed class TuneObservation
    {
        internal required Tile Row;
        internal string EvidenceAccount = "";
        internal string EvidenceKey = "";
        internal string EvidenceRoute = "";
        // The media the tuner held before this tune; its counters belong to the previous title.
        internal object? PreviousMedia;
        internal readonly long Started = Environment.TickCount64;
        internal readonly FreezeObservation Freeze = new();
        internal bool SeenCurrent;
        internal bool First;
        internal bool Failed;
        internal bool Late;
        internal int Decoded;
        internal int Displayed;
        internal long? RequestedResume;
        internal DateTime? HistoryTime;
        internal long HistoryTick;
        internal string? HistoryAccount;
        internal object? SeriesRequest;
        internal bool OfferedNext;
    }
}
