/*
 * Stores the application profile, per-account channel catalogs and recording indexes under one
 * root folder, and lets an account list be edited before it reaches that profile.
 * AccountEditingSession works on cloned accounts, checks them with Validate and copies them back
 * into an AppState only through ApplyTo. ConfigStore serializes state to JSON, protects it with a
 * per-kind purpose label, and writes it through a temp file that then replaces the target, keeping
 * a .bak copy. State writes are ordered by a gate shared per state-file path, while catalog and
 * index access share one static lock. DeviceIdentityMigration seeds a new root with a device MAC
 * file and key files from sibling folders when all siblings agree.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace PrilaTra.Core;

public sealed record ValidationIssue(string Message);
public sealed class AccountEditingSession {
    /// <summary>
    /// Cloned from the AppState, so edits stay local until ApplyTo copies them back.
    /// </summary>
    private readonly List<AccountProfile> accounts;
    public string SelectedId { get; private set; }
    public AccountProfile Selected => accounts.Find(a => a.Id == SelectedId);
    public AccountEditingSession(AppState state) { accounts=state.Accounts.Select(a=>a.Clone()).ToList(); SelectedId=state.SelectedAccountId; }
    /// <summary>
    /// Removes any account whose Id and M3uUrl both equal these fixed literals, then appends a new
    /// profile and selects it.
    /// </summary>
    public void Add() { accounts.RemoveAll(a=>a.Id=="galreto-no-configured-playlists" && a.Settings.M3uUrl=="http://127.0.0.1:1/galreto-empty"); var n=new AccountProfile(); accounts.Add(n); SelectedId=n.Id; }
    public void Select(string id) { if(accounts.All(a=>a.Id!=id)) throw new ArgumentException("Unknown account"); SelectedId=id; }
    public void EditSelected(string name,AccountSettings settings) { var a=Selected ?? throw new InvalidOperationException("No account selected"); a.Name=name.Trim(); a.Settings=settings.Clone(); }
    /// <summary>
    /// Checks run in order (duplicate Ids first, then for each account its name, address, MAC and
    /// credentials), and the first failure is returned; null means every account passed.
    /// </summary>
    public ValidationIssue? Validate() {
        if(accounts.GroupBy(a=>a.Id,StringComparer.Ordinal).Any(g=>g.Count()!=1)) return new ValidationIssue("Duplicate playlist identifier.");
        foreach(var a in accounts) {
            if(string.IsNullOrWhiteSpace(a.Name)) return new ValidationIssue("Enter a playlist name.");
            // When M3uUrl equals this literal, the account is validated on the MAC path: ServerUrl
            // holds the address and Username holds the MAC.
            var s=a.Settings; bool mag=s.M3uUrl=="http://127.0.0.1:1/galreto-stalker";
            string urlText=mag?s.ServerUrl:(s.M3uUrl.Length>0?s.M3uUrl:s.ServerUrl);
            if(!Uri.TryCreate(urlText,UriKind.Absolute,out var uri)||uri.Scheme is not("http" or "https") || uri.UserInfo.Length>0) return new ValidationIssue("Enter a valid HTTP or HTTPS playlist address.");
            // Needs exactly six colon-separated hex pairs in either case: "0a:1B:2c:3D:4e:5F"
            // passes; dashes or only five pairs fail.
            if(mag && !Regex.IsMatch(s.Username,@"\A(?:[0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}\z")) return new ValidationIssue("Enter a valid MAG MAC address.");
            // Credentials are required only without an M3U address; accounts on the MAC path never
            // reach this, because their M3uUrl is non-empty.
            if(s.M3uUrl.Length==0 && (s.Username.Length==0 || s.Password.Length==0))return new ValidationIssue("Enter both username and password.");
        }
        return null;
    }
    public bool RemoveSelected() {
        // The last remaining account cannot be removed; with two accounts, removing the selected
        // one leaves one, which accounts[0] then selects.
        if(accounts.Count<2)return false; var selected=Selected; if(selected==null)return false;
        accounts.Remove(selected); SelectedId=accounts[0].Id; return true;
    }
    /// <summary>
    /// Throws instead of applying an invalid list. The state's existing selection is kept if that
    /// Id survived; otherwise the session's selection is used, and Select runs only when at least
    /// one account exists.
    /// </summary>
    public void ApplyTo(AppState state) { var issue=Validate(); if(issue!=null) throw new ArgumentException(issue.Message); state.Accounts=accounts.Select(a=>a.Clone()).ToList(); if(!state.Accounts.Any(a=>a.Id==state.SelectedAccountId)) state.SelectedAccountId=SelectedId; if(state.Accounts.Count>0)state.Select(state.SelectedAccountId); }
}

public sealed class ConfigStore {
    private static readonly object Gate = new();
    /// <summary>
    /// Static, so every ConfigStore aimed at the same state file shares one gate; keys ignore case
    /// on Windows to match its path rules.
    /// </summary>
    private static readonly ConcurrentDictionary<string,VersionedWriteGate> StateGates=new(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);
    /// <summary>
    /// Each file kind is protected and read back with its own label.
    /// </summary>
    private static readonly byte[] StatePurpose=Encoding.UTF8.GetBytes("GALRETO independent Windows profile 1");
    private static readonly byte[] CachePurpose=Encoding.UTF8.GetBytes("GALRETO independent Windows catalog 1");
    public static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,Converters={new JsonStringEnumConverter()}};
    public string Root{get;}
    private VersionedWriteGate StateWrites=>StateGates.GetOrAdd(StateFile,_=>new VersionedWriteGate());
    /// <summary>
    /// The root is chosen as the argument first, then the environment variable, then a folder under
    /// local application data; it is created immediately.
    /// </summary>
    public ConfigStore(string? root){Root=Path.GetFullPath(root??Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GALRETO Player","Profile"));Directory.CreateDirectory(Root);}
    /// <summary>
    /// Hashing the Id with SHA-256 always gives 64 uppercase hex characters, so any Id becomes a
    /// fixed-length, path-safe file name.
    /// </summary>
    private static string Key(string id)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)));
    public string StatePath=>StateFile; private string StateFile=>Path.Combine(Root,"galreto-profile-v1.bin"); private string CacheFile(string id)=>Path.Combine(Root,"catalog",Key(id)+".bin");
    /// <summary>
    /// Falls back to .bak only when the main file is absent. A schema other than 1 or duplicate Ids
    /// throw rather than repair, and the selection is normalized to an existing Id or the first
    /// account. Decrypted bytes are zeroed whether parsing succeeds or not.
    /// </summary>
    public AppState Load()=>StateWrites.Read(()=>{var p=File.Exists(StateFile)?StateFile:StateFile+".bak"; if(!File.Exists(p))return new AppState();byte[] b=Read(p,StatePurpose,32*1024*1024);try{var s=JsonSerializer.Deserialize<AppState>(b,Json)??throw new InvalidDataException("Empty profile.");if(s.SchemaVersion!=1)throw new InvalidDataException("Unsupported GALRETO profile schema. The original file has not been changed.");if(s.Accounts.Select(a=>a.Id).Distinct(StringComparer.Ordinal).Count()!=s.Accounts.Count)throw new InvalidDataException("Duplicate account identity.");if(s.Accounts.Count>0)s.Select(s.Accounts.Any(a=>a.Id==s.SelectedAccountId)?s.SelectedAccountId:s.Accounts[0].Id);return s;}finally{CryptographicOperations.ZeroMemory(b);}});
    public void Save(AppState state)=>CommitSnapshot(state,false);
    public void SaveClearedState(AppState state)=>CommitSnapshot(state,true);
    /// <summary>
    /// Write with backup moves the previous file to .bak; with resetBackup, the new protected file
    /// is then copied over .bak, so no older state survives there.
    /// </summary>
    private void CommitSnapshot(AppState state,bool resetBackup){var bytes=JsonSerializer.SerializeToUtf8Bytes(state,Json);var gate=StateWrites;long r=gate.Reserve();try{gate.Commit(r,()=>{WriteProtectedState(bytes);if(resetBackup && File.Exists(StateFile+".bak"))Write(StateFile+".bak",File.ReadAllBytes(StateFile),false);});}finally{CryptographicOperations.ZeroMemory(bytes);}}
    /// <summary>
    /// The revision is reserved at call time, so writes follow call order; the background write
    /// runs only if IsCurrent still reports this revision as current.
    /// </summary>
    public Task QueueSaveSnapshot(AppState state){var bytes=JsonSerializer.SerializeToUtf8Bytes(state,Json);var order=StateWrites;var revision=order.Reserve();return Task.Run(()=>{try{if(order.IsCurrent(revision))order.Commit(revision,()=>WriteProtectedState(bytes));}finally{CryptographicOperations.ZeroMemory(bytes);}});}
    private void WriteProtectedState(byte[] data){byte[] prot=WindowsDataProtection.Protect(data,StatePurpose);try{Write(StateFile,prot,true);}finally{CryptographicOperations.ZeroMemory(prot);}}
    public bool HasChannelCacheForAccount(string id)=>File.Exists(CacheFile(id));
    /// <summary>
    /// A file that starts with the gzip header 0x1f 0x8b is decompressed; otherwise it is parsed as
    /// plain JSON, so both forms load. The protected file may be at most 128 MiB.
    /// </summary>
    public List<Channel> LoadChannelCache(string id,object? unused=null){lock(Gate){var p=CacheFile(id);if(!File.Exists(p))return new();byte[] b=Read(p,CachePurpose,128*1024*1024);try{using MemoryStream plain=new(b,false); if(b.AsSpan().StartsWith(new byte[]{0x1f,0x8b})){using var g=new GZipStream(plain,CompressionMode.Decompress);return JsonSerializer.Deserialize<List<Channel>>(g,Json)??throw new InvalidDataException("Invalid catalog cache.");} return JsonSerializer.Deserialize<List<Channel>>(plain,Json)??throw new InvalidDataException("Invalid catalog cache.");}finally{CryptographicOperations.ZeroMemory(b);}}}
    /// <summary>
    /// The 120 MiB limit applies to the compressed JSON before protection; the GZipStream is left
    /// open and disposed first so its final block is flushed before the length is read.
    /// </summary>
    public void SaveChannelCache(string id,IEnumerable<Channel> channels){lock(Gate){using MemoryStream compressed=new(); using(GZipStream g=new(compressed,CompressionLevel.Fastest,true))JsonSerializer.Serialize(g,channels,Json); if(compressed.Length>120*1024*1024)throw new InvalidDataException("Compressed catalog exceeds limit.");var data=compressed.ToArray();try{Write(CacheFile(id),WindowsDataProtection.Protect(data,CachePurpose));}finally{CryptographicOperations.ZeroMemory(data);}}}
    public void ClearChannelCache(string id){lock(Gate){var p=CacheFile(id);if(File.Exists(p))File.Delete(p);}}
    public string GetGuideCachePath(string id)=>Path.Combine(Root,"guide",Key(id)+".xml");
    /// <summary>
    /// Index files are plain JSON capped at 4 MiB; a missing file or a null result yields an empty
    /// index.
    /// </summary>
    public RecordingIndex LoadRecordingIndex(string id){lock(Gate){var p=Path.Combine(Root,"recordings",Key(id)+".json");if(!File.Exists(p))return new();if(new FileInfo(p).Length>4*1024*1024)throw new InvalidDataException("Recording index too large.");return JsonSerializer.Deserialize<RecordingIndex>(File.ReadAllBytes(p),Json)??new();}}
    public void SaveRecordingIndex(string id,RecordingIndex index){lock(Gate){Write(Path.Combine(Root,"recordings",Key(id)+".json"),JsonSerializer.SerializeToUtf8Bytes(index,Json));}}
    /// <summary>
    /// The size is checked before reading, so an oversized file is never loaded into memory.
    /// </summary>
    private static byte[] Read(string path,byte[] purpose,long limit){if(new FileInfo(path).Length>limit)throw new InvalidDataException("Stored file exceeds size limit.");return WindowsDataProtection.Unprotect(File.ReadAllBytes(path),purpose);}
    /// <summary>
    /// The temp name is unique and opened CreateNew, then flushed to disk before the swap. If the
    /// swap fails, the finally block deletes the leftover temp file.
    /// </summary>
    private static void Write(string path,byte[] bytes,bool backup=false){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(bytes);f.Flush(true);}if(backup && File.Exists(path))File.Replace(tmp,path,path+".bak",true);else File.Move(tmp,path,true);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
}

public static class DeviceIdentityMigration {
    public static string Adopt(string root) {
        root=Path.GetFullPath(root); Directory.CreateDirectory(root);
        // An existing device file in the root is never replaced.
        string own=Path.Combine(root,"galreto-relay-device.txt"); if(File.Exists(own))return "existing";
        string? profileRoot=Path.GetDirectoryName(root); if(profileRoot==null || !Directory.Exists(profileRoot))return "not-found";
        var candidates=new List<(string Directory,string Mac)>();
        // Scans at most 128 sibling folders, skipping the root itself and reparse points.
        foreach(var directory in Directory.EnumerateDirectories(profileRoot).Take(128)) {
            if(string.Equals(Path.GetFullPath(directory),root,StringComparison.OrdinalIgnoreCase)|| IsLink(directory))continue;
            var path=Path.Combine(directory,"galreto-relay-device.txt"); if(!File.Exists(path)||IsLink(path)||new FileInfo(path).Length>128)continue;
            // Only uppercase MACs are accepted here, so "aa:bb:cc:dd:ee:ff" is ignored.
            var mac=File.ReadAllText(path).Trim(); if(Regex.IsMatch(mac,@"\A(?:[0-9A-F]{2}:){5}[0-9A-F]{2}\z"))candidates.Add((directory,mac));
        }
        // All candidates must carry the same MAC; two siblings holding different values give
        // "ambiguous" and nothing is written.
        if(candidates.Count==0)return "not-found"; if(candidates.Select(c=>c.Mac).Distinct(StringComparer.Ordinal).Count()!=1)return "ambiguous";
        // CreateNew throws if another process created the file after the earlier existence check.
        using(var f=new FileStream(own,FileMode.CreateNew,FileAccess.Write,FileShare.None)){using var w=new StreamWriter(f);w.Write(candidates[0].Mac);w.Flush();f.Flush(true);}
        // The MAC without colons forms the name: AA:BB:CC:DD:EE:FF gives a name ending in
        // AABBCCDDEEFF.bin.
        string accessFile="galreto-device-access-"+candidates[0].Mac.Replace(":","")+".bin";
        string[] names={"galreto-transfer-key.bin",accessFile};
        foreach(string name in names){
            // A file is copied only when exactly one candidate folder holds it, it is not a link,
            // and it is at most 16384 bytes; any file already in the root is kept.
            var safe=candidates.Select(c=>Path.Combine(c.Directory,name)).Where(File.Exists).Where(p=>!IsLink(p)&&new FileInfo(p).Length<=16384).ToArray();
            if(safe.Length!=1)continue;
            string h=Path.Combine(root,name);
            if(!File.Exists(h))File.Copy(safe[0],h,false);
        }
        return "adopted";
    }
    /// <summary>
    /// Treats any reparse point, such as a symbolic link or junction, as a link.
    /// </summary>
    private static bool IsLink(string file)=>(File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0;
}
