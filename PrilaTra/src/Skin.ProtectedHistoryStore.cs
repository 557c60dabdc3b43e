/*
 * Keeps playback history for accounts in two on-disk stores and resolves artwork for history
 * entries. One store is a metadata file of serialized items keyed by item identity. The other is a
 * protected list of recent entries used when a relay gateway is present. Both stores are written
 * whole through a temporary file, and the file is deleted when it would be empty. ReadProtected
 * caches parsed rows in protectedBooks by path and last write time; WriteProtected refreshes that
 * cache and ProtectedUnread checks it to tell a failed read from an empty store.
 */
using PrilaTra.Core;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
namespace PrilaTra;
internal sealed partial class Skin
{
    /// <summary>
    /// Records the played row's item only when no relay core is active, the selected account has a
    /// history library, and the item's key is among the first 100 recent library entries. Failures
    /// are logged and never reach the caller.
    /// </summary>
    private void RememberHistoryChannel(Tile row)
    {
        try
        {
            if(RelayHost.Core!=null)return;
            var account=Account(Selected);if(account==null||HistoryLibrary(Selected) is not{} library)return;
            // The key comes from ItemIdentity.For, found by reflection in the item's own assembly
            // and chosen by the item's runtime type. A missing type or method throws here and is
            // logged by the catch below.
            var key=(string)row.Item.GetType().Assembly.GetType("PrilaTra.Core.ItemIdentity")!.GetMethod("For",[row.Item.GetType()])!.Invoke(null,[row.Item])!;
            var live=Items(Prop(library,"Recent")).Select(r=>Txt(r,"ItemKey")).Take(100).ToHashSet(StringComparer.Ordinal);
            if(!live.Contains(key))return;
            RememberPlayedArt(Selected,key,row);
            var path=HistoryMarkPath(account);
            // Marks whose keys fell out of the 100-entry window are dropped, so each write also
            // prunes the file.
            var marks=MarkRead(path).Where(p=>live.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);
            var element=JsonSerializer.SerializeToElement(row.Item,row.Item.GetType());
            // Comparing the raw JSON text skips the disk write when the stored item is identical.
            if(marks.TryGetValue(key,out var stored)&&stored.GetRawText()==element.GetRawText())return;
            marks[key]=element;WriteHistoryMarks(path,marks);
        }
        catch(Exception e){Hook.Log("HISTORY_METADATA_WRITE "+e.GetBaseException().GetType().Name);}
    }
    /// <summary>
    /// An empty map deletes the file instead of writing one. Otherwise the bytes go to a uniquely
    /// named temp file beside the target, which is then moved over it with overwrite. The finally
    /// removes the temp file when the move did not happen.
    /// </summary>
    private void WriteHistoryMarks(string path,Dictionary<string,JsonElement> rows)
    {
        if(rows.Count==0){File.Delete(path);return;}
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{File.WriteAllBytes(temporary,MarkCrypt("Protect",JsonSerializer.SerializeToUtf8Bytes(rows)));File.Move(temporary,path,true);}
        finally{File.Delete(temporary);}
    }
    /// <summary>
    /// Rewrites the file only when the key was actually present, so forgetting an unknown key
    /// touches nothing on disk.
    /// </summary>
    private void ForgetHistoryChannel(string id,string key)
    {
        try
        {
            var account=Account(id);if(account==null)return;
            var path=HistoryMarkPath(account);var marks=MarkRead(path);
            if(marks.Remove(key))WriteHistoryMarks(path,marks);
        }
        catch(Exception e){Hook.Log("HISTORY_METADATA_REMOVE "+e.GetBaseException().GetType().Name);}
    }
    /// <summary>
    /// Builds a map from identity key to a NativeChannel object. Stored marks are read first on a
    /// worker thread, and only JSON objects are kept. If any requested row still lacks a Logo,
    /// catalogue rows are merged in. Only a cancellation requested by ct propagates; any other
    /// error is logged and the partial map is returned.
    /// </summary>
    private async System.Threading.Tasks.Task<Dictionary<string,object>> ResolveHistoryChannels(string id,HistoryEntry[] rows,System.Threading.CancellationToken ct)
    {
        var found=new Dictionary<string,object>();
        var account=Account(id);var type=NativeChannel;
        if(account!=null)try{var path=HistoryMarkPath(account);found=await System.Threading.Tasks.Task.Run(()=>MarkRead(path).Where(p=>p.Value.ValueKind==JsonValueKind.Object).ToDictionary(p=>p.Key,p=>JsonSerializer.Deserialize(p.Value.GetRawText(),type)!,StringComparer.Ordinal),ct);}
        catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
        catch(Exception e){Hook.Log("HISTORY_METADATA_READ "+e.GetBaseException().GetType().Name);}
        // For example, with rows A and B where marks hold A with a logo and B without one, the
        // catalogue is read. An empty rows array passes All and returns at once.
        if(rows.All(r=>found.TryGetValue(r.Key,out var own)&&Txt(own,nameof(Channel.Logo))!=""))return found;
        try
        {
            var source=Successful(CurrentRead(id))??await SavedRows(id,ct);
            // The current read is used if it succeeded, otherwise the saved rows. A catalogue item
            // replaces a stored one when nothing is stored, the stored logo is empty, or the
            // catalogue item has a logo. Duplicate identity keys make ToDictionary throw, and that
            // lands in the catch below.
            if(source!=null)foreach(var x in await System.Threading.Tasks.Task.Run(()=>source.Cast<object>().Select(r=>new{Row=r,Item=FromObject(r,type)}).Where(v=>v.Item!=null).ToDictionary(v=>(string)v.Item!.GetType().Assembly.GetType("PrilaTra.Core.ItemIdentity")!.GetMethod("For",[v.Item.GetType()])!.Invoke(null,[v.Item])!,v=>(object)v.Item!,StringComparer.Ordinal),ct))
                if(!found.TryGetValue(x.Key,out var current)||Txt(current,nameof(Channel.Logo))==""||Txt(x.Value,nameof(Channel.Logo))!="")found[x.Key]=x.Value;
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
        catch(Exception e){Hook.Log("HISTORY_CATALOG_READ "+e.GetBaseException().GetType().Name);}
        return found;
    }
    /// <summary>
    /// The returned closure shares three caches across all calls made with this rows array: channel
    /// batches per account, poster tasks per account and section, and native stamp maps per
    /// account. Lookup order is fresh entry file, legacy account cache, native-key files, played
    /// art, channel logo, then provider posters. It returns null when nothing is found, on error,
    /// or on cancellation.
    /// </summary>
    private Func<HistoryEntry,System.Threading.CancellationToken,System.Threading.Tasks.Task<HistoryImage?>> HistoryArtResolver(HistoryEntry[] rows)
    {
        var batches=new Dictionary<string,System.Threading.Tasks.Task<Dictionary<string,object>>>();
        var posters=new Dictionary<(string Account,string Section),System.Threading.Tasks.Task<Dictionary<ArtTarget,ProviderTitle>>>();
        var nativeKeys=new Dictionary<string,Dictionary<string,string>>();
        return async(e,ct)=>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var file=HistoryImageFile(e.Account,e.Key);
                // An empty address with a local file tells the caller to show the cached image
                // directly.
                if(BoxArtwork.Fresh(file))return new HistoryImage("",file);
                var state=RelayHost.OriginalState??State;
                var account=Items(Prop(state,"Accounts")).FirstOrDefault(x=>Txt(x,"Id")==e.Account);
                if(account!=null)
                {
                    var legacyRoot=Path.Combine(RelayHost.SettingsRoot,"galreto-history-art",ProtectedRecent.Hash(e.Account)+"-"+Path.GetFileNameWithoutExtension(MarkPath(account)));
                    var immediateAccount=CachePath(e.Key,legacyRoot);if(BoxArtwork.Fresh(immediateAccount))return new HistoryImage("",immediateAccount);
                    if(e.Item is ProtectedRecent)
                    {
                        if(!nativeKeys.TryGetValue(e.Account,out var keys))
                        {
                            // Maps a history stamp key to the native row key. Stamps shared by
                            // several native rows are dropped, so a protected entry maps only to
                            // an unambiguous row. Example: S1→K1, S2→K2, S2→K3 gives {S1:K1}.
                            keys=NativeHistory.Rows(state,e.Account).Select(r=>(Stamp:RouteHistoryView.HistoryStamp(r,state)?.Key,r.Key)).Where(p=>p.Stamp!=null).GroupBy(p=>p.Stamp!).Where(g=>g.Count()==1).ToDictionary(g=>g.Key,g=>g.Single().Key,StringComparer.Ordinal);
                            nativeKeys[e.Account]=keys;
                        }
                        if(keys.TryGetValue(e.Key,out var key))
                        {
                            var nativeFile=HistoryImageFile(e.Account,key);if(BoxArtwork.Fresh(nativeFile))return new HistoryImage("",nativeFile);
                            var nativeAccount=CachePath(key,legacyRoot);if(BoxArtwork.Fresh(nativeAccount))return new HistoryImage("",nativeAccount);
                        }
                    }
                }
                // Remembered played art is reused only when it yields a non-empty catalogue
                // address.
                if(file!=null&&playedArt.TryGetValue(file,out var known)&&Home.CatalogAddress(known)!="")return new HistoryImage(known,file);
                var owned=rows.Where(r=>SameHistoryAccount(r.Account,e.Account)).ToArray();
                // A cancelled batch is rebuilt. Any other finished task is reused by later entries
                // of the same account.
                if(!batches.TryGetValue(e.Account,out var batch)||batch.IsCanceled)batches[e.Account]=batch=RelayHost.Core!=null?ProtectedCatalog(e.Account,owned,ct,false):ResolveHistoryChannels(e.Account,owned,ct);
                var channels=await batch;
                ct.ThrowIfCancellationRequested();
                var src=ProviderFor(e.Account);
                var channel=Home.CatalogAddress(Txt(channels.GetValueOrDefault(e.Key),nameof(Channel.Logo)),src?.Item2.Server,e.Account);
                if(channel!="")return new HistoryImage(channel,file);
                // A null Core makes the comparison false, so a disconnected relay is the only
                // connection state that stops here.
                if(src is not{} source||RelayHost.Core?.Connected==false)return null;
                var target=HistoryArtTarget(e);if(target==null)return null;
                var section=HistoryKind(e);var key2=(e.Account,section);
                var visible=VisibilityFilter(e.Account,false);
                if(!posters.TryGetValue(key2,out var task)||task.IsCanceled)
                {
                    // Episode rows are checked for visibility as Series, matching the series
                    // section used below.
                    var wanted=owned.Where(r=>visible(r.Kind=="Episode"?"Series":r.Kind,Txt(r.Item,"Group")))
                        .Select(HistoryArtTarget).OfType<ArtTarget>().ToArray();
                    posters[key2]=task=System.Threading.Tasks.Task.Run(async()=>
                    {
                        // Built once per account and section, not per entry, so all visible rows
                        // of that section share one catalogue lookup; the token passed is the
                        // first caller's, and a cancelled task is rebuilt on next use. Through a
                        // protected route the provider's directory already reads via the gateway.
                        return await source.Item1.PagePosters(section,wanted,g=>visible(section=="series"?"Series":"Movie",g),ct); },ct);
                }
                var found=await task;ct.ThrowIfCancellationRequested();
                if(found.TryGetValue(target,out var title))
                {
                    // Art is preferred, and PublicPoster is used only when Art is empty.
                    var art=Home.CatalogAddress(title.Art!=""?title.Art:title.PublicPoster,source.Item2.Server,e.Account);
                    if(art!="")return new HistoryImage(art,file);
                }
            }
            catch(OperationCanceledException) when(ct.IsCancellationRequested)
            {}
            catch(Exception err)
            {
                Hook.Log("HISTORY_POSTER_READ "+err.GetBaseException().GetType().Name);
            }
            return null;
        };
    }
    /// <summary>
    /// With a gateway, the scope comes from it. Otherwise the scope hashes the id, remote address
    /// (M3uUrl, else ServerUrl), username and password joined by newlines. Changing any of these
    /// gives a new scope and therefore a different protected file. The result is null when the
    /// account has no settings.
    /// </summary>
    private string? HistoryScope(string id)
    {
        if(RelayHost.Gateway!=null)return RelayHost.Gateway.HistoryScope(id);
        var account=Account(id);
        var settings=Prop(account,nameof(Settings));if(settings==null)return null;
        var remote=Txt(settings,nameof(AccountSettings.M3uUrl));if(remote=="")remote=Txt(settings,nameof(AccountSettings.ServerUrl));
        return ProtectedRecent.Hash(string.Join('\n',id,remote,Txt(settings,nameof(AccountSettings.Username)),Txt(settings,nameof(AccountSettings.Password))));
    }
    private string? ProtectedPath(string account)
    {
        var scope=HistoryScope(account);if(scope==null)return null;
        return Path.Combine(RelayHost.SettingsRoot,"galreto-protected-history",ProtectedRecent.Hash(account)+"-"+scope+".bin");
    }
    private IEnumerable<HistoryEntry> RouteHistory(string account)
    {
        return RouteHistoryView.Rows(account,RelayHost.OriginalState??State,ReadProtected(account),RelayHost.Core!=null);
    }
    /// <summary>
    /// Returns the cached list when the file's write time matches the cache. Files over 2097152
    /// bytes are rejected. Only rows of this account are kept, at most 100. Any failure returns an
    /// empty list that is not cached, which ProtectedUnread relies on.
    /// </summary>
    private List<ProtectedRecent> ReadProtected(string account)
    {
        var path=ProtectedPath(account);if(path==null)return[];
        try
        {
            var info=new FileInfo(path);if(!info.Exists)return[];
            if(protectedBooks.TryGetValue(path,out var cached)&&cached.Item1==info.LastWriteTimeUtc)return cached.Item2;
            if(info.Length>2097152)throw new InvalidDataException();
            var rows=(JsonSerializer.Deserialize<List<ProtectedRecent>>(MarkCrypt("Unprotect",File.ReadAllBytes(path)))??[]).Where(e=>e.Account==account).Take(100).ToList();
            protectedBooks[path]=(info.LastWriteTimeUtc,rows);return rows;
        }
        catch(Exception e){Hook.Log("HISTORY_PROTECTED_READ "+e.GetBaseException().GetType().Name);return[];}
    }
    // An existing file that the cache does not hold at its write time was not read, so an empty
    // list from ReadProtected stands for a failed read and must not be written back over it.
    private bool ProtectedUnread(string account)=>ProtectedPath(account) is{} path&&File.Exists(path)&&!(protectedBooks.TryGetValue(path,out var book)&&book.Item1==File.GetLastWriteTimeUtc(path));
    private void WriteProtected(string account,List<ProtectedRecent> rows)
    {
        var path=ProtectedPath(account);if(path==null)return;
        // The cache entry is dropped first, so a failed write never leaves a stale cached list.
        protectedBooks.Remove(path);
        if(rows.Count==0){File.Delete(path);return;}
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{File.WriteAllBytes(temporary,MarkCrypt("Protect",JsonSerializer.SerializeToUtf8Bytes(rows)));File.Move(temporary,path,true);protectedBooks[path]=(File.GetLastWriteTimeUtc(path),rows);}
        finally{File.Delete(temporary);}
    }
    /// <summary>
    /// Runs only with a gateway and only for the item now playing. Updates are throttled to one per
    /// 12 s unless final is set. A session stays bound to the first account it wrote for.
    /// </summary>
    private void RememberProtected(TuneObservation tune,object player,bool final=false)
    {
        if(RelayHost.Gateway is not{} gate||PlayingItem!=tune.Row.Item)return;
        const long intervalMs=12000;const long resumeMs=1200;
        var now=Environment.TickCount64;
        if(!final&&tune.HistoryTick>0&&now-tune.HistoryTick<intervalMs)return;
        // While a resume is pending, recording waits until player time reaches requested minus 1.2
        // s, at least 1. For example, a request of 60000 waits for 58800. Once past that point the
        // request is cleared.
        if(tune.RequestedResume is{} requested&&Convert.ToInt64(Prop(player,"Time")??0L)<Math.Max(1,requested-resumeMs))return;tune.RequestedResume=null;
        if(tune.HistoryAccount!=null&&tune.HistoryAccount!=Selected)return;
        try
        {
            var observed=tune.HistoryTime??DateTime.UtcNow;
            var record=ProtectedRecent.From(Selected,tune.Row.Item,url=>gate.HistoryRemote(Selected,url),observed,Convert.ToInt64(Prop(player,"Time")??0L),Convert.ToInt64(Prop(player,"Length")??0L));
            if(record==null){tune.HistoryTick=now;return;}
            var rows=ReadProtected(Selected);
            // An empty list over an unread existing file throws, so the store is not overwritten
            // with just this record.
            if(rows.Count==0&&ProtectedUnread(Selected))throw new InvalidDataException();
            if(tune.HistoryTime==null)RememberPlayedArt(Selected,record.Key,tune.Row);
            var existing=rows.FirstOrDefault(x=>x.Key==record.Key);
            if(existing!=null)
            {
                // Watched VOD is stored as complete, using the larger duration. On a continuing
                // session, a zero duration or a final zero position keeps the existing progress.
                if(record.Kind!="Live"&&HistoryLibrary(Selected) is {} library&&VodProgress.Watched(library,tune.Row.Item))
                {var completed=Math.Max(existing.DurationMs,record.DurationMs);record=record with{PositionMs=completed,DurationMs=completed};}                else if(tune.HistoryTime!=null&&(record.DurationMs==0||(final&&record.PositionMs==0)))
                {if(existing.DurationMs>0)record=record with{DurationMs=existing.DurationMs,PositionMs=existing.PositionMs};}
                // Value equality of the records means unchanged progress only advances the
                // throttle tick.
                if(existing==record){tune.HistoryTick=now;return;}
            }
            WriteProtected(Selected,ProtectedRecent.Merge(rows,record));tune.HistoryTime=observed;tune.HistoryTick=now;tune.HistoryAccount=Selected;
        }
        catch(Exception e){tune.HistoryTick=now;Hook.Log("HISTORY_PROTECTED_WRITE "+e.GetBaseException().GetType().Name);}
    }
    /// <summary>
    /// Deletes art directories and protected files whose names start with the account hash,
    /// covering every scope of that account.
    /// </summary>
    private static void RemoveProtectedSource(string account)
    {
        var imageRoot=Path.Combine(RelayHost.SettingsRoot,"galreto-history-art");if(Directory.Exists(imageRoot))foreach(var directory in Directory.EnumerateDirectories(imageRoot,ProtectedRecent.Hash(account)+"-*"))Directory.Delete(directory,true);
        var root=Path.Combine(RelayHost.SettingsRoot,"galreto-protected-history");
        if(!Directory.Exists(root))return;
        foreach(var path in Directory.EnumerateFiles(root,ProtectedRecent.Hash(account)+"-*.bin"))File.Delete(path);
    }
}
