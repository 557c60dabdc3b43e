/*
 * Holds the list of recording entries, which starts empty.
 */
namespace PrilaTra.Core;

public sealed class RecordingIndex
{
    public List<RecordingEntry> Entries { get; set; } = new();
}
