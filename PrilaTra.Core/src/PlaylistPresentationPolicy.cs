namespace PrilaTra.Core;

public static class PlaylistPresentationPolicy
{
    /// <summary>Recognises retired sample playlists by their exact name and address.</summary>
    public static bool IsRetiredSample(string name, string address) =>
        address == "https://iptv-org.github.io/iptv/index.country.m3u" &&
            name is "Free Account 1" or "Free account" ||
        address == "https://bestiptv.hacks.tools/api/download?type=all&slug=index" &&
            name is "Free Account 2" or "Free 2";
}
