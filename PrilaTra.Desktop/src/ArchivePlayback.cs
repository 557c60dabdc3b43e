using PrilaTra.Core;

namespace PrilaTra.Desktop;

/// <summary>
/// A catch-up replay in progress: the live channel it was made from (Go live returns there) and
/// the programme replayed. The shell reads Source and Programme by name.
/// </summary>
internal sealed record ArchivePlayback(Channel Source, EpgProgramme Programme);
