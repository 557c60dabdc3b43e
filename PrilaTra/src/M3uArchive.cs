using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace PrilaTra;

/// <summary>
/// How an archive template turns a programme into an address. Standard templates carry
/// placeholders ({utc}, ${start}, {duration:60}, {Y}-{m}-{d} …). EnigmaRaw templates carry none:
/// they are the timeshift base Enigma2-style players extend with
/// "minutes/yyyy-MM-dd:HH-mm/stream.ts", the same shape as the Xtream timeshift path.
/// </summary>
internal enum M3uTemplate { Standard, EnigmaRaw }

/// <summary>
/// An M3U channel's catch-up source (its catchup-source template and catchup-days). It is a record
/// because the parser compares archives by value when one address appears on several rows, and it
/// round-trips through the playlist cache as JSON.
/// </summary>
internal sealed record M3uArchive(string Template, int Days)
{
    // Rows are the parser's own objects; the archive rides beside them and goes with them.
    static readonly ConditionalWeakTable<object, M3uArchive> attached = new();
    static readonly Regex Placeholder = new(@"\$?\{(?<name>utc|start|utcend|end|lutc|now|timestamp|duration|offset|Y|m|d|H|M|S)(?::(?<arg>[^}]*))?\}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    internal M3uTemplate Kind => Placeholder.IsMatch(Template) ? M3uTemplate.Standard : M3uTemplate.EnigmaRaw;

    public static implicit operator M3uTemplate(M3uArchive? archive) => archive?.Kind ?? M3uTemplate.Standard;

    internal static void Attach(object row, M3uArchive archive) => attached.AddOrUpdate(row, archive);

    internal static M3uArchive? For(object? row) => row != null && attached.TryGetValue(row, out var archive) ? archive : null;

    /// <summary>
    /// A row can be replayed through its own template or through the catch-up mode the playlist
    /// declared for it.
    /// </summary>
    internal static bool Supported(object row) =>
        For(row) != null || Index.Get(row, "CatchupMode")?.ToString() is not (null or "" or "None");

    /// <summary>
    /// The address of one programme, or null when it lies outside the archive window or the
    /// template gives no http address. A template that starts with ? or & is a query added to the
    /// live address; a raw template takes the stream id from the live address.
    /// </summary>
    internal string? Address(DateTimeOffset start, DateTimeOffset stop, DateTimeOffset now, string live)
    {
        if (!ReplaySlot.Eligible(start, stop, now, Days)) return null;
        return Build(Template, LiveMap.Id(live), start, stop, now, live);
    }

    /// <summary>
    /// The address of a programme from a template kept outside the playlist rows, with the stream
    /// id the guide supplied.
    /// </summary>
    internal static bool Replay(string account, string template, string streamId, DateTimeOffset start, DateTimeOffset end, out string url)
    {
        url = end > start ? Build(template, streamId, start, end, DateTimeOffset.UtcNow, "") ?? "" : "";
        return url != "";
    }

    static string? Build(string template, string streamId, DateTimeOffset start, DateTimeOffset end, DateTimeOffset now, string live)
    {
        string address;
        if (!Placeholder.IsMatch(template))
        {
            if (streamId == "") return null;
            // Whole minutes rounded up, at least one, as the Xtream timeshift path counts them.
            int minutes = Math.Max(1, (int)Math.Ceiling((end - start).TotalMinutes));
            address = template.TrimEnd('/') + "/" + minutes.ToString(CultureInfo.InvariantCulture) + "/"
                + start.UtcDateTime.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture) + "/" + streamId + ".ts";
        }
        else
        {
            address = Placeholder.Replace(template.Trim(), m => Fill(m.Groups["name"].Value, m.Groups["arg"].Value, start, end, now));
            if (address.StartsWith('?') || address.StartsWith('&'))
                address = live + (live.Contains('?') ? "&" : "?") + address[1..];
        }
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri.AbsoluteUri : null;
    }

    // Times are Unix seconds unless a format follows the colon; durations and offsets are seconds,
    // divided by the number after the colon ({duration:60} gives minutes). Dates are UTC.
    static string Fill(string name, string arg, DateTimeOffset start, DateTimeOffset end, DateTimeOffset now)
    {
        DateTimeOffset? moment = name switch
        {
            "utc" or "start" => start,
            "utcend" or "end" => end,
            "lutc" or "now" or "timestamp" => now,
            _ => null
        };
        if (moment is { } at)
            return arg == "" ? at.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) : Format(at.UtcDateTime, arg);
        if (name is "duration" or "offset")
        {
            long seconds = (long)((name == "duration" ? end : now) - start).TotalSeconds;
            long divisor = long.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1;
            return (seconds / divisor).ToString(CultureInfo.InvariantCulture);
        }
        return Format(start.UtcDateTime, name);
    }

    static string Format(DateTime t, string pattern) => string.Concat(pattern.Select(c => c switch
    {
        'Y' => t.ToString("yyyy", CultureInfo.InvariantCulture),
        'm' => t.ToString("MM", CultureInfo.InvariantCulture),
        'd' => t.ToString("dd", CultureInfo.InvariantCulture),
        'H' => t.ToString("HH", CultureInfo.InvariantCulture),
        'M' => t.ToString("mm", CultureInfo.InvariantCulture),
        'S' => t.ToString("ss", CultureInfo.InvariantCulture),
        _ => c.ToString()
    }));
}
