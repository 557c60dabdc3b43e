namespace PrilaTra;

/// <summary>
/// Why a saved favourite could not be played: its playlist could not be read, or the playlist was
/// read and no longer holds the item.
/// </summary>
enum DenyReason { PlaylistUnavailable, NotFound }
