/*
 * Downloads an XMLTV-style guide over HTTP(S) and groups its programme elements by channel id.
 * Callers then query the in-memory index, shifting times by a minute offset. Load parses the XML
 * with DTDs disallowed, no resolver and a 64 MiB character cap. It skips programmes without a
 * channel, with unreadable times or with a stop that is not after the start.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PrilaTra.Core;
namespace PrilaTra.Desktop;
internal sealed class EpgGuide
{
    private readonly Dictionary<string, List<EpgProgramme>> programmes;
    private EpgGuide(Dictionary<string, List<EpgProgramme>> items) => programmes=items;
    /// <summary>
    /// A non-blank mapped id takes priority over the channel's own EpgId. Programmes are shifted by
    /// offset minutes and then kept if they overlap the window. For example, 10:00–11:00 with
    /// offset 60 becomes 11:00–12:00. It is kept for a window of 11:30–13:00.
    /// </summary>
    public IReadOnlyList<EpgProgramme> GetProgrammes(Channel channel, DateTimeOffset from, DateTimeOffset to, string? mapped, int offset)
    {
        var key=!string.IsNullOrWhiteSpace(mapped) ? mapped : channel.EpgId;
        if(key==""||!programmes.TryGetValue(key,out var values))return Array.Empty<EpgProgramme>();
        return values.Select(p=>p with{Start=p.Start.AddMinutes(offset),Stop=p.Stop.AddMinutes(offset)}).Where(p=>p.Stop>from&&p.Start<to).ToArray();
    }
    /// <summary>
    /// Uses the same shift and overlap rule as GetProgrammes, but across every channel and
    /// evaluated lazily.
    /// </summary>
    internal IEnumerable<EpgProgramme> Upcoming(DateTimeOffset from, DateTimeOffset to, int offset)
        => programmes.Values.SelectMany(rows=>rows).Select(p=>p with{Start=p.Start.AddMinutes(offset),Stop=p.Stop.AddMinutes(offset)}).Where(p=>p.Stop>from&&p.Start<to);
    internal static async Task<EpgGuide> Load(string address, CancellationToken ct)
    {
        if(!Uri.TryCreate(address,UriKind.Absolute,out var uri)||uri.Scheme is not ("http" or "https"))throw new InvalidDataException("Invalid guide address.");
        // For loopback hosts, the proxy and redirects are turned off. Cookies are never kept.
        using var client=new HttpClient(new HttpClientHandler{UseCookies=false,UseProxy=!uri.IsLoopback,AllowAutoRedirect=!uri.IsLoopback,AutomaticDecompression=System.Net.DecompressionMethods.All}){Timeout=TimeSpan.FromSeconds(30)};
        using var response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,ct);
        response.EnsureSuccessStatusCode();
        // This check only applies when the server sends a length; the reader's character cap
        // covers streams without one.
        if(response.Content.Headers.ContentLength>64L*1024*1024)throw new InvalidDataException("Guide size limit exceeded.");
        using var input=await response.Content.ReadAsStreamAsync(ct);
        using var reader=XmlReader.Create(input,new XmlReaderSettings{Async=true,DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=64L*1024*1024});
        var document=await XDocument.LoadAsync(reader,LoadOptions.None,ct);
        var result=new Dictionary<string,List<EpgProgramme>>(StringComparer.Ordinal);
        foreach(var node in document.Descendants("programme"))
        {
            ct.ThrowIfCancellationRequested();
            var channel=node.Attribute("channel")?.Value??"";
            if(channel=="" ||!Time(node.Attribute("start")?.Value,out var start)||!Time(node.Attribute("stop")?.Value,out var stop)||stop<=start)continue;
            if(!result.TryGetValue(channel,out var rows))result[channel]=rows=[];
            rows.Add(new EpgProgramme(channel,node.Element("title")?.Value??"",node.Element("desc")?.Value??"",node.Element("category")?.Value??"",start,stop));
        }
        return new EpgGuide(result);
    }
    private static bool Time(string? text, out DateTimeOffset value)
    {
        text=(text??"").Trim();
        // Turns a trailing offset such as "+0130" into "+01:30", which the zzz format expects.
        // Times with no offset are read as UTC.
        if(Regex.IsMatch(text,@"^\d{14}\s+[+-]\d{4}$"))text=text[..^2]+":"+text[^2..];
        return DateTimeOffset.TryParseExact(text,new[]{"yyyyMMddHHmmss zzz","yyyyMMddHHmmss"},CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal,out value);
    }
}
