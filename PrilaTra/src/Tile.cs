namespace PrilaTra;

/// <summary>
/// One catalog entry as the interface shows it: the source row (Item, a native channel), its
/// title and folder, and for series the key that groups its episodes. A show tile carries the show
/// name in Show and its key in SeriesKey; an episode on a shelf keeps that key in ParentSeriesKey
/// instead, so it is never grouped again. Placeholder marks a series known only by its provider
/// id, whose episodes still have to be fetched.
/// </summary>
/// <remarks>
/// Value equality is wanted: Item compares by reference, so two tiles are equal only when they
/// describe the same row the same way, which lets a rebuilt list find its selected or playing tile.
/// </remarks>
internal sealed record Tile(object Item, string Name, string Group, string Logo, string SeriesKey, string Show,
    int Season = 0, int Episode = 0, bool Placeholder = false)
{
    internal string ParentSeriesKey { get; init; } = "";
}
