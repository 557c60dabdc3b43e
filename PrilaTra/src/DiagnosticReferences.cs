using System.Diagnostics.CodeAnalysis;

namespace PrilaTra;

/// <summary>
/// Decides where a diagnostic request may go next when a reply points elsewhere. Each hop is sent
/// by the diagnostics themselves (their clients never follow redirects), so each is checked here.
/// </summary>
internal static class DiagnosticReferences
{
    internal static bool Redirect(int code) => code is 301 or 302 or 303 or 307 or 308;

    /// <summary>
    /// Resolves a reference against the address that returned it. The result must pass
    /// PlaylistDiagnostics.Safe and the caller's own permission; crossHost lets it leave the origin's
    /// host and port, and downgrade lets an https origin continue over plain http, where a playlist
    /// address with its credentials would travel in clear text.
    /// </summary>
    internal static bool Reference(Uri origin, Uri current, string? reference, bool crossHost, bool downgrade,
        Func<Uri, bool> permitted, [NotNullWhen(true)] out Uri? next)
    {
        next = null;
        if (string.IsNullOrWhiteSpace(reference) || !Uri.TryCreate(current, reference.Trim(), out Uri? target)
            || !PlaylistDiagnostics.Safe(target)) return false;
        if (!crossHost && (target.IdnHost != origin.IdnHost || target.Port != origin.Port)) return false;
        if (!downgrade && origin.Scheme == Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttps) return false;
        if (!permitted(target)) return false;
        next = target;
        return true;
    }
}
