using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace PrilaTra;

// Category of each live channel, looked up by stream id and by name.
internal sealed class LiveMap
{
    // The label providers use for channels without a category. A row only counts under it when it declared the label itself.
    internal const string DefaultFolderLabel = "Uncategorized";

    // Rows that declared the default label themselves, held weakly so a dropped row releases its mark.
    private static readonly ConditionalWeakTable<object, object> declaredDefaults = new();

    internal static bool DefaultLabel(string name) =>
        string.Equals(name, DefaultFolderLabel, StringComparison.OrdinalIgnoreCase);

    // Marks a row that declared the label itself, since a channel that never did could be any category.
    internal static void Declare(object row, string group)
    { if (DefaultLabel(group)) declaredDefaults.GetValue(row, _ => new object()); }

    // The group exactly as declared, or "" when only the default label was guessed.
    internal static string GroupOf(object row, string group)
    {
        // A nonblank group counts unless it is the default label and the row never declared it.
        if (!Missing(group) && (!DefaultLabel(group) || declaredDefaults.TryGetValue(row, out _)))
            return group;
        return "";
    }

    public Dictionary<string, string> Ids { get; set; } = new();    // stream_id to category.
    public Dictionary<string, string> Names { get; set; } = new();  // Name pointing at "" places nothing, since two categories share it.

    public static bool Missing(string group) => string.IsNullOrWhiteSpace(group);

    public LiveMap()
    {
    }

    /// <summary>
    /// Trimming, Unicode normalization and upper case make " bbc one" and "BBC One" the same key.
    /// </summary>
    private static string Atom(string s) => s.Trim().Normalize().ToUpperInvariant();

    private static string Value(JsonElement o, string k)
    {
        // Numbers are read as their raw text, so category_id 5 and "5" match but 5.0 does not.
        return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v)
            && v.ValueKind is JsonValueKind.String or JsonValueKind.Number ? v.ToString().Trim() : "";
    }

    // Two categories sharing one token is recorded as unplaceable rather than landed in whichever one answered last.
    private static void Remember(Dictionary<string, string> d, string key, string group)
    {
        if (key == "") return;
        // A key once emptied stays empty, since "" never equals a real group.
        if (d.TryGetValue(key, out var prior) && prior != group) { d[key] = ""; return; }
        d.TryAdd(key, group);
    }

    // Reads the category list and the stream list of one account.
    public static LiveMap Parse(string categories, string streams)
    {
        using var c = JsonDocument.Parse(categories);
        using var s = JsonDocument.Parse(streams);
        // Any root but an array throws, including a single object.
        if (c.RootElement.ValueKind != JsonValueKind.Array || s.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Not a live directory.");
        var cat = new Dictionary<string, string>();
        foreach (var x in c.RootElement.EnumerateArray())
        {
            var id = Value(x, "category_id");
            var name = Value(x, "category_name");
            // A repeated category_id keeps the last name.
            if (id != "" && name != "") cat[id] = name;
        }
        var map = new LiveMap();
        // Streams whose category_id is not listed are left out, so they resolve by neither id nor
        // name.
        foreach (var x in s.RootElement.EnumerateArray())
            if (cat.TryGetValue(Value(x, "category_id"), out var g))
            { Remember(map.Ids, Value(x, "stream_id"), g); Remember(map.Names, Atom(Value(x, "name")), g); }
        return map;
    }

    /// <summary>
    /// The last path segment as digits with an optional extension: /live/u/p/1234.ts gives 1234.
    /// </summary>
    private static readonly Regex StreamPath = new(@"/([0-9]{1,18})(?:\.[a-zA-Z0-9]+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    internal static string Id(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "";
        foreach (var pair in u.Query.TrimStart('?').Split('&'))
        {
            var e = pair.Split('=', 2);
            // The first matching query pair wins over the path. Names here are case-sensitive.
            if (e.Length == 2 && e[0] is "id" or "stream_id" or "vod_id" && e[1].Length > 0 && e[1].Length <= 18 && e[1].All(char.IsAsciiDigit))
                return e[1];
        }
        var m = StreamPath.Match(u.AbsolutePath);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>
    /// An id marked unplaceable falls through to the name. Null means neither places the channel.
    /// </summary>
    public string? Resolve(string url, string name) =>
        (Id(url) is { Length: > 0 } id && Ids.TryGetValue(id, out var g) && g != "") ? g
        : Names.TryGetValue(Atom(name), out var n) && n != "" ? n : null;

    // Reads group-title or #EXTGRP from an .m3u export, keyed by stream id and by name. Anything that is not an M3U file is rejected.
    public static LiveMap FromM3u(string m3u)
    {
        if (!m3u.TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();
        var map = new LiveMap();
        var name = "";
        var attributeGroup = "";
        var grouped = "";
        // Splitting on \n and then trimming handles both \n and \r\n endings.
        foreach (var raw in m3u.Split('\n'))
        {
            var l = raw.Trim();
            if (l.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                var comma = l.IndexOf(',');
                name = comma < 0 ? "" : l[(comma + 1)..];
                // Only a quoted group-title is read, up to the matching quote.
                var m = Regex.Match(l, @"(?i)\bgroup-title\s*=\s*([""'])(.*?)\1");
                attributeGroup = m.Success ? m.Groups[2].Value : "";
            }
            else if (l.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase))
                grouped = l[8..].Trim();
            else if (l.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                var g = attributeGroup != "" ? attributeGroup : grouped;
                if (g != "" && name != "")
                { Remember(map.Ids, Id(l), g); Remember(map.Names, Atom(name), g); }
                // Cleared after each address, so one entry's group never carries to the next.
                attributeGroup = grouped = name = "";
            }
        }
        return map;
    }
}
