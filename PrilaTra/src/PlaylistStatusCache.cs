/*
 * Caches a playlist status for each identity, querying a server over HTTP with at most two queries
 * at a time, and lets concurrent callers for the same identity and route share one in-flight
 * query. Check starts a Job, the Job calls Query, then stores the outcome in the done table.
 * Entries stay fresh for 60 seconds, the table holds at most 48 identities, and each entry is
 * tagged with its route, so a changed route misses. When a persistence root is supplied, statuses
 * with an expiry or that block selection are saved as JSON evidence. When a query yields Unknown,
 * that evidence serves as the fallback. All shared state is guarded by locking done.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace PrilaTra;
internal sealed class PlaylistStatusCache {
 /// <summary>
 /// MaxBody caps both the evidence file size and the response body in bytes; TtlMs is measured on
 /// the injected clock.
 /// </summary>
 internal const int Limit=48; const long TtlMs=60000; const int MaxBody=131072;
 static readonly HttpClient direct=Client(true),loopback=Client(false);
 /// <summary>
 /// The proxy-less client serves Protected rows; the timeout is infinite because Job imposes its
 /// own 12-second limit through a token.
 /// </summary>
 static HttpClient Client(bool proxy)=>new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseProxy=proxy,AutomaticDecompression=DecompressionMethods.All}){Timeout=Timeout.InfiniteTimeSpan};
 /// <summary>
 /// The slots semaphore allows two concurrent queries; pending is keyed by identity and route,
 /// while done and evidence are keyed by identity alone.
 /// </summary>
 readonly Func<long> clock; readonly Func<string?>? evidenceRoot; string? evidencePath; readonly SemaphoreSlim slots=new(2); readonly Dictionary<string,(string Route,long At,PlaylistStatus Status)> done=new(); Dictionary<string,PlaylistStatus> evidence=new(); readonly Dictionary<(string Identity,string Route),Pending> pending=new();
 internal PlaylistStatusCache(Func<long>? monotonicClock=null,Func<string?>? persistence=null)=>(clock,evidenceRoot)=(monotonicClock??(()=>Environment.TickCount64),persistence);
 void LoadEvidence() {
  // Reloads only when the root path changes; a missing, oversized, unreadable or malformed file
  // leaves evidence empty.
  if(evidenceRoot==null) return; var path=Path.Combine(evidenceRoot()!,"galreto-playlist-access.json"); if(evidencePath==path)return; var result=new Dictionary<string,PlaylistStatus>(); try {if(File.Exists(path)&&new FileInfo(path).Length<=MaxBody)result=JsonSerializer.Deserialize<Dictionary<string,PlaylistStatus>>(File.ReadAllBytes(path))??result;} catch(Exception x) when(x is IOException or UnauthorizedAccessException or JsonException){} evidence=result; evidencePath=path;
 }
 void Remember(string identity,PlaylistStatus observed) {
  // Keeps a status only if it has an expiry or blocks selection now, otherwise drops the entry;
  // returns without writing when nothing changed. At 256 entries the first enumerated key is
  // evicted.
  if(evidenceRoot==null||(observed.State=="Unknown"&&observed.Expiry==null))return; LoadEvidence(); var supported=observed.Expiry!=null||observed.BlocksSelection(DateTimeOffset.UtcNow)?observed:null; if(supported==null?!evidence.Remove(identity):evidence.GetValueOrDefault(identity)==supported)return; if(supported!=null) {if(evidence.Count>=256&&!evidence.ContainsKey(identity))evidence.Remove(evidence.Keys.First());evidence[identity]=supported;}
  // Writing a unique temp file then moving it over the target means readers never see a partial
  // file.
  var finalPath=evidencePath!; var temp=finalPath+"."+Guid.NewGuid().ToString("N")+".tmp"; try {Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);File.WriteAllBytes(temp,JsonSerializer.SerializeToUtf8Bytes(evidence));File.Move(temp,finalPath,overwrite:true);} catch(Exception x) when(x is IOException or UnauthorizedAccessException){} finally {try {File.Delete(temp);}catch(IOException){}}
 }
 internal int Count {get {lock(done)return done.Count;}}
 /// <summary>
 /// Backdates a status at least 30 s old to just past the TTL, so Current misses while Known still
 /// returns it: At=1000, clock=31000 gives At=-29001, age 60001.
 /// </summary>
 internal void RequestRefresh(PlaylistStatusRoute row) {lock(done)if(done.TryGetValue(row.Identity,out var state)&&state.Route==row.Route&&clock()-state.At>=30000)done[row.Identity]=(state.Route,clock()-TtlMs-1,state.Status);}
 /// <summary>
 /// Ignores freshness and falls back to persisted evidence when done has no entry for this route.
 /// </summary>
 internal PlaylistStatus? Known(PlaylistStatusRoute row) {if(!row.Eligible)return null;lock(done){LoadEvidence();return done.TryGetValue(row.Identity,out var s)&&s.Route==row.Route?s.Status:evidence.GetValueOrDefault(row.Identity);}}
 internal PlaylistStatus? Current(PlaylistStatusRoute row){if(!row.Eligible)return PlaylistStatus.Unavailable;lock(done)return done.TryGetValue(row.Identity,out var s)&&s.Route==row.Route&&clock()-s.At<TtlMs?s.Status:null;}
 /// <summary>
 /// force skips the fresh-cache shortcut but still joins a running job; Readers counts the waiters.
 /// </summary>
 internal async Task<PlaylistStatus> Check(PlaylistStatusRoute row,CancellationToken ct,bool force=false){ct.ThrowIfCancellationRequested();if(!row.Eligible)return PlaylistStatus.Unavailable;var key=(row.Identity,row.Route);bool start=false;Pending job;lock(done){if(!pending.TryGetValue(key,out job!)){if(!force&&Current(row) is PlaylistStatus cached)return cached;pending[key]=job=new();start=true;}job.Readers++;}
  if(start)_=Job();
  // force returns the raw query result; otherwise the result with fallback and expiry merged in.
  try {var outcome=await job.Result.Task.WaitAsync(ct).ConfigureAwait(false);return force?outcome.Exact:outcome.Effective;}
  finally {lock(done){if(--job.Readers==0&&!job.Result.Task.IsCompleted){if(pending.GetValueOrDefault(key)==job)pending.Remove(key);job.Cancel.Cancel();}}}
  // Only Ready rows are queried; transport errors and timeouts leave Unknown unless the job itself
  // was cancelled.
  async Task Job(){var token=job.Cancel.Token;try{await slots.WaitAsync(token).ConfigureAwait(false);try{var info=PlaylistStatus.Unknown;if(row.Ready){using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(12));try{info=await Query(row,timeout.Token).ConfigureAwait(false);}catch(Exception x) when(x is HttpRequestException or IOException or OperationCanceledException or InvalidOperationException){token.ThrowIfCancellationRequested();}}
   var exact=info;lock(done){token.ThrowIfCancellationRequested();
    // An Unknown result does not overwrite a known status that blocks selection now; otherwise the
    // result is persisted and a bare Unknown inherits the known expiry.
    var current=Known(row); var fallback=info.State=="Unknown"&&current?.BlocksSelection(DateTimeOffset.UtcNow)==true?current:null;if(fallback==null){Remember(row.Identity,info);if(info.State=="Unknown"&&info.Expiry==null&&current is not null)info=info with{Expiry=current.Expiry};}
    // When full, the entry with the oldest timestamp is evicted.
    if(done.Count>=Limit&&!done.ContainsKey(row.Identity))done.Remove(done.MinBy(x=>x.Value.At).Key);
    done[row.Identity]=(row.Route,clock(),fallback??info);job.Result.TrySetResult((exact,fallback??info));
   }
  }finally{slots.Release();}}catch(OperationCanceledException){job.Result.TrySetCanceled();}catch(Exception x){job.Result.TrySetException(x);}finally{lock(done)if(pending.GetValueOrDefault(key)==job)pending.Remove(key);job.Cancel.Dispose();}
 }
 }
 static async Task<PlaylistStatus> Query(PlaylistStatusRoute row,CancellationToken ct){var login=row.Login!;var uri=new Uri(login.Server,"player_api.php?username="+Uri.EscapeDataString(login.User)+"&password="+Uri.EscapeDataString(login.Pass));
  using var req=new HttpRequestMessage(HttpMethod.Get,uri);req.Headers.UserAgent.ParseAdd("PrilaTraer/1.1.48");req.Headers.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoCache=true,NoStore=true};
  // A non-success status or a declared length over MaxBody yields Unknown.
  using var response=await (row.Protected?loopback:direct).SendAsync(req,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);if(!response.IsSuccessStatusCode||response.Content.Headers.ContentLength>MaxBody)return PlaylistStatus.Unknown;
  // The byte count is enforced again while reading, since the length header may be absent.
  using var stream=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);using var data=new MemoryStream();var buffer=new byte[8192];int n;while((n=await stream.ReadAsync(buffer,ct).ConfigureAwait(false))>0){if(data.Length+n>MaxBody)return PlaylistStatus.Unknown;data.Write(buffer,0,n);}
  return PlaylistStatus.Parse(Encoding.UTF8.GetString(data.GetBuffer(),0,(int)data.Length).TrimStart('\uFEFF'));
 }
 /// <summary>
 /// Results complete inside lock(done), so continuations run asynchronously rather than inline
 /// under that lock.
 /// </summary>
 sealed class Pending {internal int Readers;internal readonly CancellationTokenSource Cancel=new();internal readonly TaskCompletionSource<(PlaylistStatus Exact,PlaylistStatus Effective)> Result=new(TaskCreationOptions.RunContinuationsAsynchronously);}
}
