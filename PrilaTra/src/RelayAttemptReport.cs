/*
 * Copies a relay readout together with the inactive flag and console text. A connected phase
 * becomes PAUSED, and the start time and speed readings are cleared.
 */
using PrilaTra.Core;
namespace PrilaTra;
sealed record RelayAttemptReport(
    RelayCore.Readout Readout, bool Inactive, string Console) {
    internal static RelayAttemptReport Capture(RelayCore.Readout state,
        bool inactive, string console) => new(state with {
            Phase = state.Connected ? "PAUSED" : state.Phase,
            Since = null, Speed = null, SpeedRunning = false }, inactive, console);
}
