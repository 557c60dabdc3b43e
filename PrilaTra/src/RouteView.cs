/*
 * Turns a relay readout, the inactive flag and the mode into the badge, colour, state text and
 * message shown for the route. It also formats elapsed connection time.
 */
using System;
using PrilaTra.Core;
namespace PrilaTra;
sealed record RouteView(
    string Badge, string Color, string State, string Message,
    bool Busy, bool Connected, bool Failed) {
    /// <summary>
    /// Cases are tested in order: no readout is OFF, and outside protected mode a connected readout
    /// is READY because the route waits for playback to close. Then come connected, checking, and
    /// failure or inactive, where inactive wins over a failed phase. Otherwise the result is OFF in
    /// direct mode and PAUSED in protected mode.
    /// </summary>
    internal static RouteView From(RelayCore.Readout? s, bool inactive, bool protectedMode = true) => s is null
        ? new("OFF", "#BABABA", "Off", "", false, false, false)
        : !protectedMode && s.Connected
        ? new("READY", "#FFD36A", "Connection verified", "The verified route will be applied when playback closes.", true, false, false)
        : s.Connected
        ? new("CONNECTED", "#70E8A6", "Connected", s.ScopeChanged
            ? "Visible playlists changed. Reconnect to refresh route comparisons."
            : "", false, true, false)
        : s.Checking
        ? new(s.Phase == "CHECKING" ? "CHECKING" : "VERIFYING", "#FFD36A", "Checking routes / playlists", "", true, false, false)
        : !protectedMode
        ? s.Phase == "CONNECTION FAILED" || inactive
            ? new(inactive ? "INACTIVE" : "ERROR", "#FF7E8F", inactive ? "Subscription inactive" : "Connection failed", inactive
                ? "No active GALRETO VPN subscription for this Windows device. Your direct connection remains in use."
                : "The VPN check failed. Your direct connection remains in use; the connection log has the result.", false, false, true)
            : new("OFF", "#BABABA", "Off", "Your direct connection remains in use.", false, false, false)
        : s.Phase == "CONNECTION FAILED" || inactive
        ? new(inactive ? "INACTIVE" : "ERROR", "#FF7E8F", inactive ? "Subscription inactive" : "Connection failed",
            inactive ? "No active GALRETO VPN subscription for this Windows device. Provider traffic is paused."
            : "No healthy GALRETO route. Retry the checks or explicitly choose the direct connection.", false, false, true)
        : new("PAUSED", "#BABABA", "Protected route paused",
            "GALRETO is in protected mode. Provider traffic remains paused until you connect or explicitly choose the direct connection.", false, false, false);
    /// <summary>
    /// A null or future start gives 00:00:00. Hours are not wrapped, so 26 h 5 min 3 s shows as
    /// 26:05:03.
    /// </summary>
    internal static string Duration(DateTimeOffset? since, DateTimeOffset now) {
        var span = since is { } start && start < now ? now - start : TimeSpan.Zero;
        return $"{(long)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }
}
