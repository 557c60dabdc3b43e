/*
 * Holds an account, a numeric id, a name and an issue time; it also pulls a numeric id out of a
 * stream address and parses a size-limited JSON payload that is accepted only when it is recent.
 */
using System;
using System.Linq;
using System.Text.Json;
namespace PrilaTra;

internal sealed record LiveReturn(string Account,string Id,string Name,long Issued)
{
    /// <summary>
    /// Tries the stream_id, id or vod_id query parameter first, then the last path segment before
    /// its first dot; for example, ".../live/a/b/12345.ts" gives "12345". The result must be 1 to
    /// 19 ASCII digits, or "" is returned.
    /// </summary>
    internal static string NumericId(string address)
    {
        if(!Uri.TryCreate(address,UriKind.Absolute,out var uri))return "";
        foreach(var parameter in uri.Query.TrimStart('?').Split('&'))
        {
            var pair=parameter.Split('=',2);
            if(pair.Length==2&&pair[0] is "stream_id" or "id" or "vod_id"&&pair[1].Length is >0 and <20&&pair[1].All(char.IsAsciiDigit))return pair[1];
        }
        var last=(uri.AbsolutePath.Split('/').LastOrDefault()??"").Split('.')[0];
        return last.Length is >0 and <20&&last.All(char.IsAsciiDigit)?last:"";
    }
    /// <summary>
    /// A title's hash in the same per-process space as string.GetHashCode, so it can be set against
    /// the hash of a saved remote id.
    /// </summary>
    internal static long Hash(string title)=>title.GetHashCode();
    public static LiveReturn? Parse(string json,long now)
    {
        // Rejects large input before it is deserialized.
        if(string.IsNullOrEmpty(json)||json.Length>4096)return null;
        try
        {
            var value=JsonSerializer.Deserialize<LiveReturn>(json);
            // A missing string field fails the property pattern. The issue time must be 0 to 180
            // units before now, in the same units as the now argument.
            return value is {Account.Length:>0 and <=128,Id.Length:>0 and <20,Name.Length:>0 and <=192}
                &&value.Account.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-' or '_')
                &&value.Id.All(char.IsAsciiDigit)
                &&!value.Name.Any(char.IsControl)
                &&now-value.Issued is >=0 and <=180?value:null;
        }
        catch(JsonException){return null;}
    }
}
