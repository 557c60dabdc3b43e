/*
 * Immutable sample of live playback timing, buffering and decode counters.
 */
namespace PrilaTra.Core;

public readonly record struct LiveHealthReading(
    long At, long MediaTime, long? ReadBytes, int? DecodedVideo, int? DisplayedPictures,
    bool Buffering, bool VideoExpected);
