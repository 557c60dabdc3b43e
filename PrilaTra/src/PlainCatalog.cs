/*
 * Loads M3U playlists over HTTP or from text, rewrites their entry lines, and joins the parsed
 * rows with provider folder data to build per-section indexes. Fetch picks one of three HTTP
 * clients by route and validator and streams a size-bounded body into ParseReader. ParseReader
 * calls a service's ParseCatalogAsync by reflection, passing a line normalizer and a per-row
 * callback, then applies archive templates and series parents once all rows are known. Normalize
 * rewrites raw playlist text one entry at a time, and AddMissing merges row sets by a
 * kind-and-identity key. IndexFor returns a playlist-only index, or loads folders and titles from
 * a SectionDirectory and attaches FolderJoin data to the rows.
 */
using System.Net;
namespace PrilaTra;
internal static class PlainCatalog {
  /// <summary>
  /// Follows redirects. All three clients turn off the built-in timeout because Fetch bounds each
  /// call with its own 55-second linked token.
  /// </summary>
  private static readonly HttpClient web = new(new HttpClientHandler{UseCookies=false,AutomaticDecompression=DecompressionMethods.All}){Timeout=Timeout.InfiniteTimeSpan};
  /// <summary>
  /// Does not follow redirects, so a 3xx reply to a conditional request reaches Fetch, which then
  /// fetches again without a validator.
  /// </summary>
  private static readonly HttpClient validateWeb = new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.All}){Timeout=Timeout.InfiniteTimeSpan};
  /// <summary>
  /// Used for protected routes: no redirects, no proxy, and Fetch never sends or saves an ETag
  /// through it.
  /// </summary>
  private static readonly HttpClient protectedWeb = new(new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false,UseCookies=false,AutomaticDecompression=DecompressionMethods.All}){Timeout=Timeout.InfiniteTimeSpan};
  /// <summary>
  /// Matches group-title at the start or after whitespace, with a double-quoted, single-quoted or
  /// bare value; a bare value stops at whitespace or a comma. All three forms capture into v.
  /// </summary>
  private static readonly System.Text.RegularExpressions.Regex GroupAttribute=new(
    "(?:^|(?<=\\s))group-title\\s*=\\s*(?:\"(?<v>[^\"]*)\"|'(?<v>[^']*)'|(?<v>[^\\s,]+))",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.Compiled);
  /// <summary>
  /// Returned by the join when an episode id or album key was claimed by more than one title.
  /// </summary>
  private static readonly FolderJoin Ambiguous=new("","",[],true);
  private static readonly System.Text.RegularExpressions.Regex White=new("\\s+",System.Text.RegularExpressions.RegexOptions.Compiled);
  /// <summary>
  /// Rows is null when a 304 confirmed the saved snapshot; EntityTag is the validator to keep, or
  /// null.
  /// </summary>
  internal sealed record Download(System.Collections.IEnumerable Rows, string EntityTag);
  /// <summary>
  /// Finds the comma that ends the attribute part of an EXTINF line, skipping commas inside quotes;
  /// for #EXTINF:-1 x="a,b",Name it returns the index of the comma before Name, and Length when
  /// there is none.
  /// </summary>
  private static int AttributeEnd(string info) {
    char quote='\0';
    for(int i=0;i<info.Length;i++) {
      char c=info[i];
      if(quote!='\0') {if(c==quote)quote='\0';continue;}
      if(c=='"'||c=='\'')quote=c;
      else if(c==',')return i;
    }
    return info.Length;
  }
  /// <summary>
  /// Group handling runs only when the line has an attribute-ending comma. group-title is rewritten
  /// in double quotes when it is missing, blank (then filled from EXTGRP), padded, prefixed or
  /// holds a double quote; group-title=' News ' becomes group-title="News", while group-title=News
  /// stays. With no match the attribute is inserted just before the comma.
  /// </summary>
  private static string NormalizeEntry(string info,string group,System.Uri source,string declaredPrefix=null) {
    int end=AttributeEnd(info);
    if(end<info.Length) {
      var match=GroupAttribute.Match(info,0,end);
      string value=match.Success?match.Groups["v"].Value.Trim():"";
      if(value=="")value=group;
      if(value!="") {
        // A prefixed value never equals the raw capture, so it always takes the rewrite path.
        if(declaredPrefix!=null&&LiveMap.DefaultLabel(value))value=declaredPrefix+value;
        bool wellFormed=match.Success&&value.AsSpan().SequenceEqual(match.Groups["v"].ValueSpan)&&!value.Contains('"');
        if(!wellFormed) {
          string attr="group-title=\""+value.Replace('\"','\'')+"\"";
          info=match.Success?info.Remove(match.Index,match.Length).Insert(match.Index,attr):info.Insert(end," "+attr);
        }
      }
    }
    return ArtworkMetadata.M3u(info,source);
  }
  // Emit playlist text with empty coverage and EXTGRP fallback applied per entry.
  internal static string Normalize(string data,System.Uri source=null,string declaredPrefix=null) {
    // A leading BOM and whitespace are skipped; input not starting with #EXTM3U is rejected before
    // any output is written.
    if(!data.TrimStart('\uFEFF',' ','\r','\n','\t').StartsWith("#EXTM3U",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException();
    var output=new System.Text.StringBuilder();
    // info holds the pending EXTINF line, grp its EXTGRP value, and extra the other comment lines
    // between it and its URL.
    string info=null;string grp="";var extra=new System.Text.StringBuilder();
    // Writes the normalized EXTINF, then its buffered comment lines, and resets the pending state.
    void Emit(){
      if(info==null)return;
      output.AppendLine(NormalizeEntry(info,grp,source,declaredPrefix));output.Append(extra);
      extra.Clear();info=null;grp="";}
    using var reader=new StringReader(data);
    string line;
    while((line=reader.ReadLine())!=null) {
      string value=line.Trim();
      if(value.StartsWith("#EXTINF:",StringComparison.OrdinalIgnoreCase)) {
        // Two EXTINF lines with no URL between them make the input invalid.
        if(info!=null)throw new InvalidDataException("Incomplete playlist entry");
        info=value;
      } else if(info!=null&&value.StartsWith("#EXTGRP:",StringComparison.OrdinalIgnoreCase)) {
        // Slices off the 8-character "#EXTGRP:" prefix. A later EXTGRP replaces an earlier one,
        // and EXTGRP lines outside an entry fall through and are copied unchanged.
        grp=value[8..].Trim();
      } else if(info!=null&&value.StartsWith('#')) {
        extra.AppendLine(line);
      } else {
        // The first nonblank non-comment line closes the pending entry. Blank lines met while an
        // entry is pending are copied straight to the output, and the entry stays open.
        if(info!=null&&value.Length>0)Emit();
        output.AppendLine(line);
      }
    }
    if(info!=null)throw new InvalidDataException("Incomplete playlist entry");
    return output.ToString();
  }
  // Missing previous rows keep priority; duplicated incoming rows get a row-specific key before the retained remainder is materialized once.
  internal static System.Collections.IEnumerable AddMissing(System.Collections.IEnumerable previous,
    System.Collections.IEnumerable incoming,System.Threading.CancellationToken ct) {
    // The key is (MediaKind, "epg:"+EpgId), or (MediaKind, "url:"+Url) when there is no EpgId.
    // Within one source the first row keeps that key; later rows get a JSON key built from it plus
    // Group, Name and Url, so distinct duplicates survive while exact repeats still collide.
    IEnumerable<(object Row,(string Kind,string Key))> Keyed(System.Collections.IEnumerable source) {
      var assigned=new HashSet<(string Kind,string Key)>();
      foreach(object row in source) {
        ct.ThrowIfCancellationRequested();
        string epg=Text("EpgId",row),url=Text("Url",row),kind=Text("MediaKind",row);
        var key=(kind,epg!=""?"epg:"+epg:"url:"+url);
        yield return (row,assigned.Add(key)?key:(kind,System.Text.Json.JsonSerializer.Serialize(new[]{key.Item2,Text("Group",row),Text("Name",row),url})));
      }
    }
    string Text(string field,object row)=>Index.Get(row,field)?.ToString()??"";
    var seen=new HashSet<(string,string)>();var added=new List<object>();
    // previous is enumerated twice, for keys and for the result, so a lazy sequence is
    // materialized first.
    if(previous is not System.Collections.ICollection)previous=previous.Cast<object>().ToList();
    foreach(var (_,key) in Keyed(previous))seen.Add(key);
    // Say previous has a Live row with EpgId x and incoming has two Live rows with EpgId x. The
    // first incoming row hits the seen key and is dropped; the second gets a JSON key and is
    // appended.
    foreach(var (row,key) in Keyed(incoming)) if(seen.Add(key))added.Add(row);
    // Returns the same previous object when nothing is new; otherwise a new list with the previous
    // rows first.
    return added.Count==0?previous:previous.Cast<object>().Concat(added).ToList();
  }
  internal static async Task<System.Collections.IEnumerable> Read(Type service,string url,CancellationToken token,bool protectedRoute=false) =>
    (await Fetch(service,url,token,protectedRoute,null).ConfigureAwait(false)).Rows;
  internal static async Task<Download> Fetch(Type service,string url,CancellationToken token,bool protectedRoute,string entityTag) {
    if(!Uri.TryCreate(url,UriKind.Absolute,out var uri)||(uri.Scheme!="http"&&uri.Scheme!="https"))throw new InvalidDataException();
    using var life=CancellationTokenSource.CreateLinkedTokenSource(token);
    // The 55-second cap covers headers, redirects and body reading together, on top of the
    // caller's token.
    life.CancelAfter(TimeSpan.FromSeconds(55));
    string tag=protectedRoute?null:entityTag;
    var client=protectedRoute?protectedWeb:tag!=null?validateWeb:web;
    async Task<HttpResponseMessage> Request(HttpClient client,string tag) {
      using var request=new HttpRequestMessage(HttpMethod.Get,uri);
      request.Headers.UserAgent.ParseAdd("PrilaTraer/1.1.48");
      if(tag!=null)request.Headers.IfNoneMatch.ParseAdd(tag);
      return await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,life.Token).ConfigureAwait(false);
    }
    async Task<Download> Accept(HttpResponseMessage response) {
      SectionDirectory.EnsureRead(response);
      // The body is capped at 67108864 bytes (64 MiB) and read as UTF-8 unless a BOM says
      // otherwise. Archive templates are allowed only off protected routes.
      using var body=await PrilaTra.Core.PlaylistService.OpenBoundedBody(response.Content,67108864,life.Token).ConfigureAwait(false);
      using var reader=new StreamReader(body,System.Text.Encoding.UTF8,true,32768);
      var rows=await ParseReader(service,reader,life.Token,uri,!protectedRoute).ConfigureAwait(false);
      string observed=response.Headers.ETag?.ToString();
      // Saved only off protected routes, when no redirect changed the request URI, and when the
      // ETag is at most 512 characters and not "*". After web follows a redirect the URIs differ,
      // so no validator is kept.
      string saved=!protectedRoute&&response.RequestMessage?.RequestUri==uri&&observed is {Length:<=512}&&observed!="*"?observed:null;
      return new Download(rows,saved);
    }
    using var response=await Request(client,tag).ConfigureAwait(false);
    // A 304 keeps the saved snapshot unless it names a different ETag; that case is fetched again without validation.
    if(tag!=null&&response.StatusCode==HttpStatusCode.NotModified&&(response.Headers.ETag==null||tag==response.Headers.ETag.ToString()))
      return new Download(null,tag);
    // Any other 3xx reply to a conditional request, including a 304 with a different ETag, is
    // fetched again through web with no If-None-Match.
    if(tag!=null&&((int)response.StatusCode)is>=300 and<400) {
      response.Dispose();
      using var redirected=await Request(web,null).ConfigureAwait(false);
      return await Accept(redirected).ConfigureAwait(false);
    }
    return await Accept(response).ConfigureAwait(false);
  }
  /// <summary>
  /// Maps the section to a MediaKind: movies to Movie, series to Series, anything else, including
  /// replays, to Live. content.Item1 says a matching row exists. Item2 says folder data is needed:
  /// true for any matching row when api is null, otherwise only for a row whose group
  /// LiveMap.Missing reports. Errors other than cancellation or a hard refusal fall back to the
  /// playlist index, with the error summary in the source label.
  /// </summary>
  internal static async Task<ExportSection> IndexFor(System.Collections.IEnumerable rows,string section,SectionDirectory api,Func<string,string,bool> visible,bool force,CancellationToken ct,Func<ExportSection,Task> showLocal=null) {
    string media=section switch{"movies"=>"Movie","series"=>"Series",_=>"Live"};
    var content=await Task.Run(()=>{
      int scanned=0;bool found=false;
      foreach(object row in rows) {
        // Cancellation is checked on rows 0, 256, 512 and so on.
        if((scanned++&255)==0)ct.ThrowIfCancellationRequested();
        if(Index.Get(row,"MediaKind")?.ToString()!=media)continue;
        if(section=="replays"&&!M3uArchive.Supported(row))continue;found=true;
        // Without directory authority the playlist is the visible source, so hidden groups alone are not stale.
        if(api!=null&&!LiveMap.Missing(LiveMap.GroupOf(row,Index.Get(row,"Group")?.ToString())))continue;
        return (true,true);
      }
      return (found,false);
    },ct);
    List<ProviderFolder> folders=null;
    if(api==null||!content.Item1)return new ExportSection(await LocalIndex(),"Playlist",content.Item1);
    Index local=null;
    // The playlist-only index is shown first while folder data is loaded.
    if(!force&&!content.Item2&&showLocal!=null) {
      local=await LocalIndex();ct.ThrowIfCancellationRequested();
      await showLocal(new ExportSection(local,"Playlist",true));
    }
    try {
      folders=await api.Folders(section,force,ct);
      // LocalIndex sees the folders here because its closure reads the variable after it is
      // assigned.
      if(!content.Item2||folders.Count==0) {
        local?.PreferFolders(folders.Select(f=>f.Name));
        return new ExportSection(local??await LocalIndex(),"Playlist · "+api.SourceOf(section,null,true),true);
      }
      var titles=await api.Titles(section,null,force,ct);
      var index=await Task.Run(()=>{
        var folderNames=folders.ToDictionary(f=>f.Id,f=>f.Name);
        // Each folder's position, so a title's folder names follow directory order.
        var ranks=folders.Select((f,i)=>(f.Id,i)).ToDictionary(f=>f.Id,f=>f.i);
        var byId=new Dictionary<string,FolderJoin>();var byAlbum=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        var byEpisode=new Dictionary<string,string>();
        // Titles are grouped by Id because one title may appear once per category. names keeps
        // only known categories, in folder order, dropping case-insensitive repeats.
        foreach(var group in titles.GroupBy(f=>f.Id)) {
          ct.ThrowIfCancellationRequested();
          var title=group.First();
          var names=group.Where(f=>folderNames.ContainsKey(f.Category)).OrderBy(f=>ranks[f.Category]).Select(f=>folderNames[f.Category]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
          byId.Add(title.Id,new FolderJoin(title.Id,section=="series"?title.Name:"",names));
          if(section=="series") {
            Remember(byAlbum,AlbumKey(title.Name),title.Id);
            foreach(string episode in title.EpisodeIds??[])Remember(byEpisode,episode,title.Id);
          }
        }
        // Non-series rows join by LiveMap.Id of the Url. Series rows try a native parent id first
        // (with a folderless join if that id has no title), then an episode id, then the album key
        // of the row's name; no match gives null.
        FolderJoin Join(object o) {
          string url=Index.Get(o,"Url")?.ToString()??""
            ;if(section!="series")return byId.GetValueOrDefault(LiveMap.Id(url));
          string parentId=NativeParent(o,url);if(parentId!="")return byId.GetValueOrDefault(parentId)??new(parentId,"",[]);
          if(byEpisode.TryGetValue(LiveMap.Id(url),out string owner))return owner==null?Ambiguous:byId[owner];
          string albumKey=AlbumKey(Index.AlbumName(Index.Get(o,"Name")?.ToString()??""));
          if(!byAlbum.TryGetValue(albumKey,out owner))return null;return owner==null?Ambiguous:byId[owner];
        }
        var result=Index.Build(rows,section,ct,visible,null,Join);result.PreferFolders(folders.Select(f=>f.Name));
        return result;
      },ct);
      List<ProviderFolder> withMovies=null;
      // A series index with rows but no groups offers the visible folders, limited to the
      // categories the titles use unless no title has a category.
      if(section=="series"&&index.Rows.Count>0&&index.Groups.Count==0&&titles.Count>0) {
        var categories=titles.Where(t=>t.Category!="").Select(t=>t.Category).ToHashSet();
        withMovies=folders.Where(f=>visible(media,f.Name)&&(categories.Count==0||categories.Contains(f.Id))).ToList();
      }
      return new ExportSection(index,"Playlist · "+api.SourceOf(section,null,false),true,withMovies);
    } catch(Exception ex) when(!ct.IsCancellationRequested&&!SectionDirectory.HardRefusal(ex)) {
      var fallback=local??await LocalIndex();
      return new ExportSection(fallback,"Playlist · folder data unavailable: "+SectionDirectory.Summary(ex),true,
        section=="series"&&fallback.Rows.Count>0&&fallback.Groups.Count==0?folders?.Where(f=>visible(media,f.Name)).ToList():null);
    }
    async Task<Index> LocalIndex()=>await Task.Run(()=>{
      var result=Index.Build(rows,section,ct,visible);if(folders!=null)result.PreferFolders(folders.Select(f=>f.Name));return result;},ct);
  }
  /// <summary>
  /// Empty keys are ignored. A key claimed by two different ids becomes null and stays null, which
  /// the join turns into Ambiguous.
  /// </summary>
  private static void Remember(Dictionary<string,string> map,string key,string id) { if(key=="")return;
    if(!map.TryAdd(key,id)&&map[key]!=id)map[key]=null; }
  /// <summary>
  /// Trims, applies Unicode normalization form C, and collapses whitespace runs to one space; "
  /// The\t\tShow " becomes "The Show".
  /// </summary>
  private static string AlbumKey(string name)=>White.Replace(name.Trim().Normalize(),"\u0020");
  private static bool Numeric(string id)=>id is{Length:>0 and<=18}&&id.All(char.IsAsciiDigit);
  /// <summary>
  /// A numeric SeriesId wins, then a Url like series:123 giving "123", then whatever
  /// SeriesParent.Url derives.
  /// </summary>
  internal static string NativeParent(object row,string url) {
    string native=Index.Get(row,"SeriesId")?.ToString()??"";
    if(Numeric(native))return native;
    if(url.StartsWith("series:",StringComparison.OrdinalIgnoreCase)&&Numeric(url[7..]))return url[7..];
    return SeriesParent.Url(url);
  }
  internal static async Task<System.Collections.IEnumerable> Parse(Type service,string raw,CancellationToken ct,Uri source=null,bool allowTemplates=true) {
    using System.IO.StringReader reader=new(raw);
    return await ParseReader(service,reader,ct,source,allowTemplates).ConfigureAwait(false);
  }
  private static async Task<System.Collections.IEnumerable> ParseReader(Type service,TextReader reader,CancellationToken ct,Uri source,bool allowTemplates) {
    // Recognition is identity-gated while rows are buffered; primitive Url ordinal is never enough.
    var archives=new Dictionary<string,M3uArchive>(StringComparer.Ordinal);var archiveRows=new Dictionary<object,M3uArchive>(ReferenceEqualityComparer.Instance);
    var parents=new Dictionary<string,string>(StringComparer.Ordinal);
    // Calls a public static ParseCatalogAsync with the reader, normalizer, row callback, token and
    // null, then reads its Task's Result by reflection.
    var parse=service.GetMethod("ParseCatalogAsync",System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.Static);
    // Entries without an EXTGRP group skip group rewriting and only get artwork metadata.
    Func<string,string,string> normalize=(info,group)=>group.Length==0?ArtworkMetadata.M3u(info,source):NormalizeEntry(info,group,source,null);
    var job=(Task)parse.Invoke(null,[reader,normalize,new Action<object,string,string,int>((row,group,template,days)=>
      {LiveMap.Declare(row,group);
      // Needs a non-blank template and 1 to 3650 days. A Url reported with two different archives
      // maps to null.
      if(allowTemplates&&!string.IsNullOrWhiteSpace(template)&&days is>0 and<=3650)
        {var archive=new M3uArchive(template,days);
        string url=Index.Get(row,"Url").ToString();if(!archives.TryAdd(url,archive)&&archives[url]!=archive)archives[url]=null;
        archiveRows.Add(row,archive);}
      // Series children that declare a parent id remember it by Url before grouping.
      string info=Index.Get(row,"RawInfo")?.ToString();
      if(info?.Contains("tvg-series-id",StringComparison.OrdinalIgnoreCase)==true) {
        // Only the attribute part before the first unquoted comma is searched for the series
        // header.
        string end=info.Substring(0,AttributeEnd(info));
        string header=SeriesParent.Header(end);
        if(header!="")Remember(parents,Index.Get(row,"Url").ToString(),header);
      }}),ct,null]);
    await job.ConfigureAwait(false);
    var rows=(System.Collections.IEnumerable)job.GetType().GetProperty("Result").GetValue(job);
    // With no archives or parents recorded, rows are returned as parsed.
    if(archives.Count==0&&parents.Count==0)return rows;
    foreach(object row in rows) {
      ct.ThrowIfCancellationRequested();
      string url=Index.Get(row,"Url").ToString();
      // A Url keeps its archive only if every row sharing that Url was reported with that same
      // archive.
      if(archives.TryGetValue(url,out M3uArchive archive)&&archive!=null&&(!archiveRows.TryGetValue(row,out M3uArchive owner)||archive!=owner))
        archives[url]=null;
      if(parents.TryGetValue(url,out string parent)&&parent!=null
        &&Index.Get(row,"MediaKind")?.ToString()=="Series"&&NativeParent(row,url)==""){
          row.GetType().GetProperty("SeriesId").SetValue(row,parent);}
    }
    foreach(var item in archiveRows) {
      ct.ThrowIfCancellationRequested();
      // Archives attach only to Live rows whose Url still has a single agreed archive.
      if(Index.Get(item.Key,"MediaKind")?.ToString()=="Live"&&archives[Index.Get(item.Key,"Url").ToString()]!=null)M3uArchive.Attach(item.Key,item.Value);}
    return rows;
  }
}
