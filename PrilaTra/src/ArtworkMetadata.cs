using System.Text.RegularExpressions;

namespace PrilaTra;

/// <summary>
/// Where artwork sits in provider data (M3U attributes and Xtream or portal JSON fields) and which
/// artwork addresses may be used outside the provider's own session.
/// </summary>
internal static class ArtworkMetadata
{
    // Image fields of Xtream and portal replies; every value under them is an artwork address.
    static readonly HashSet<string> Fields = new(StringComparer.OrdinalIgnoreCase)
        { "stream_icon", "cover", "cover_big", "movie_image", "backdrop_path", "screenshot_uri", "logo" };
    static readonly Regex Scheme = new("^[A-Za-z][A-Za-z0-9+.-]*:", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex Attribute = new("(?<=^|\\s)(?<k>[A-Za-z0-9_-]+)\\s*=\\s*(?:\"(?<v>[^\"]*)\"|'(?<v>[^']*)'|(?<v>[^\\s\"']+))",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly string[] PosterFiles = [".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp"];

    internal static bool Field(string key) => Fields.Contains(key);

    /// <summary>
    /// An artwork value as an address: values with a scheme are kept, relative ones resolve
    /// against origin (the provider or node that supplied them). Without an origin the trimmed
    /// value is returned and callers drop it if it is not absolute.
    /// </summary>
    internal static string Value(string? value, Uri? origin)
    {
        var text = value?.Trim() ?? "";
        if (text == "" || origin == null || Scheme.IsMatch(text)) return text;
        return Uri.TryCreate(origin, text, out var resolved) ? resolved.AbsoluteUri : "";
    }

    /// <summary>
    /// Rewrites one #EXTINF line so its artwork is in tvg-logo, the only attribute the playlist
    /// parser and the protected relay read. A missing or empty tvg-logo takes the first other
    /// image attribute (logo="…", cover="…"), and a relative address resolves against the playlist
    /// source. The line is returned unchanged when there is nothing to rewrite.
    /// </summary>
    internal static string M3u(string info, Uri? source = null)
    {
        int end = AttributeEnd(info);
        Match? logo = null, other = null;
        foreach (Match m in Attribute.Matches(info[..end]))
        {
            if (m.Groups["k"].Value.Equals("tvg-logo", StringComparison.OrdinalIgnoreCase)) logo ??= m;
            else if (other == null && Field(m.Groups["k"].Value) && m.Groups["v"].Value.Trim() != "") other = m;
        }
        var original = logo != null && logo.Groups["v"].Value.Trim() != "" ? logo : other;
        if (original == null) return info;
        var address = Value(original.Groups["v"].Value, source).Replace("\"", "%22");
        if (original == logo && address == logo.Groups["v"].Value) return info;
        var attribute = "tvg-logo=\"" + address + "\"";
        return logo != null ? info.Remove(logo.Index, logo.Length).Insert(logo.Index, attribute) : info.Insert(end, " " + attribute);
    }

    /// <summary>
    /// The address itself when it is a poster file anyone may fetch: http or https, not loopback,
    /// with no user info, query or fragment that could carry a key, and an image file name. Stream
    /// paths that embed playlist credentials never end in an image name. Anything else gives "".
    /// </summary>
    internal static string PublicPoster(string? address)
    {
        if (!Uri.TryCreate(address?.Trim(), UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")
            || u.IsLoopback || u.UserInfo != "" || u.Query != "" || u.Fragment != "") return "";
        return PosterFiles.Any(x => u.AbsolutePath.EndsWith(x, StringComparison.OrdinalIgnoreCase)) ? u.AbsoluteUri : "";
    }

    /// <summary>
    /// The image type named by the first bytes, for artwork served without an image content type;
    /// "" when the bytes are not a known raster format.
    /// </summary>
    internal static string RasterType(ReadOnlySpan<byte> b)
    {
        if (b.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "image/jpeg";
        if (b.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "image/png";
        if (b.StartsWith("GIF87a"u8) || b.StartsWith("GIF89a"u8)) return "image/gif";
        if (b.Length >= 12 && b.StartsWith("RIFF"u8) && b.Slice(8, 4).SequenceEqual("WEBP"u8)) return "image/webp";
        if (b.StartsWith("BM"u8)) return "image/bmp";
        return "";
    }

    // The attribute part of an #EXTINF line ends at the first comma outside quotes.
    static int AttributeEnd(string info)
    {
        char quote = '\0';
        for (int i = 0; i < info.Length; i++)
        {
            char c = info[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; }
            else if (c is '"' or '\'') quote = c;
            else if (c == ',') return i;
        }
        return info.Length;
    }
}
