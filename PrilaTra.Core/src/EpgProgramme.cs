/*
 * Immutable guide entry for one channel, with start and stop times.
 */
namespace PrilaTra.Core;

public sealed record EpgProgramme(
    string ChannelId, string Title, string Description,
    string Category, DateTimeOffset Start, DateTimeOffset Stop);
