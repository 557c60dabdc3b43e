/*
 * Restores a user profile from a backup. BackupEnvelope seals or opens backup bytes with a
 * password, using AES-GCM under a PBKDF2 key. ApplyPending reads a queued restore file from the
 * data root, unprotects it with Windows data protection, deserializes it and runs Validate. It
 * then writes the accounts, library files, settings and codes into a profile transaction stage and
 * reloads the result to check it. A queue file that cannot be read or validated is renamed aside
 * and logged, so it is not retried.
 */
namespace PrilaTra;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrilaTra.Core;
/// <summary>
/// Player settings carried in a backup; From and Apply copy the same fifteen AppState fields in
/// opposite directions.
/// </summary>
sealed record PlayerPreferences(int PlaybackBufferMs,int ReconnectAttempts,int VolumeLevel,bool Muted,bool DarkMode,bool EpgEnabled,string PreferredAudioLanguage,string PreferredSubtitleLanguage,double VideoBrightness,double VideoContrast,double VideoGamma,double VideoSaturation,int VideoHue,bool TimeshiftEnabled,int TimeshiftSeconds){
 internal static PlayerPreferences From(AppState s)=>new(s.PlaybackBufferMs,s.ReconnectAttempts,s.VolumeLevel,s.Muted,s.DarkMode,s.EpgEnabled,s.PreferredAudioLanguage,s.PreferredSubtitleLanguage,s.VideoBrightness,s.VideoContrast,s.VideoGamma,s.VideoSaturation,s.VideoHue,s.TimeshiftEnabled,s.TimeshiftSeconds);
 internal void Apply(AppState s){s.PlaybackBufferMs=PlaybackBufferMs;s.ReconnectAttempts=ReconnectAttempts;s.VolumeLevel=VolumeLevel;s.Muted=Muted;s.DarkMode=DarkMode;s.EpgEnabled=EpgEnabled;s.PreferredAudioLanguage=PreferredAudioLanguage;s.PreferredSubtitleLanguage=PreferredSubtitleLanguage;s.VideoBrightness=VideoBrightness;s.VideoContrast=VideoContrast;s.VideoGamma=VideoGamma;s.VideoSaturation=VideoSaturation;s.VideoHue=VideoHue;s.TimeshiftEnabled=TimeshiftEnabled;s.TimeshiftSeconds=TimeshiftSeconds;}}
static class BackupEnvelope
{
 /// <summary>
 /// 96 MiB cap on plaintext; a sealed file may be up to 100 bytes larger, which covers the 65-byte
 /// header.
 /// </summary>
 internal const int Limit=96*1048576;
 static readonly byte[] Magic="GALRETO-WIN-BACKUP-1\n"u8.ToArray();
 /// <summary>
 /// Both directions share one buffer layout: magic, salt, nonce, tag, then the ciphertext. Sealing
 /// 1000 bytes yields 1065 bytes.
 /// </summary>
 internal static byte[] Transform(byte[] input,string password,bool encrypt)
 {
  if(password.Length==0||input.Length>Limit+100){throw new InvalidDataException();}
  // Header is magic, 16-byte salt, 12-byte nonce, 16-byte tag; with the 21-byte magic that is 65
  // bytes before the ciphertext.
  int min=Magic.Length+28+16;
  // Uses <= so that a header with no ciphertext is rejected.
  if(!encrypt&&(input.Length<=min||!input.AsSpan().StartsWith(Magic)))throw new InvalidDataException();
  if(encrypt&&input.Length>Limit)throw new InvalidDataException();
  // When decrypting, the salt, nonce and tag are read straight out of the input header.
  var output=encrypt?new byte[input.Length+min]:input;
  if(encrypt)
  {
   Magic.CopyTo(output.AsSpan());
   // Fills the salt and the nonce (16+12 bytes) with random data in one call.
   RandomNumberGenerator.Fill(output.AsSpan(Magic.Length,28));
  }
  var salt=output.AsSpan(Magic.Length,16);
  var nonce=output.AsSpan(Magic.Length+16,12);
  var tag=output.AsSpan(Magic.Length+28,16);
  // Derives a 32-byte AES-256 key with 210000 SHA-256 iterations. The key is zeroed in the finally
  // block.
  var key=Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(),salt,210000,HashAlgorithmName.SHA256,32);
  try
  {
   using var gcm=new AesGcm(key,16);
   if(encrypt)
   {
    var body=output.AsSpan(min);
    // The magic is passed as associated data, so a changed header fails the tag check on decrypt.
    gcm.Encrypt(nonce,input,body,tag,Magic);return output;
   }
   // Decrypt throws when the tag does not match, and no plaintext is returned.
   var plain=new byte[input.Length-min];gcm.Decrypt(nonce,input.AsSpan(min),tag,plain,Magic);return plain;
  }
  finally{CryptographicOperations.ZeroMemory(key);}
 }
}
static class ProfileRestore
{
 /// <summary>
 /// File name, relative to the data root, of the queued restore.
 /// </summary>
 internal const string Pending="galreto-restore.pending";
 /// <summary>
 /// The whole path must match, so only these folders and hex names, with .bin, are allowed.
 /// Protected-history needs two 64-hex parts; favorite-shelves has an optional second part.
 /// </summary>
 static readonly Regex BackupPath=new Regex("\\Agalreto-(?:favorite-shelves/[0-9A-Fa-f]{64}(?:-[0-9A-Fa-f]{64})?|protected-history/[0-9A-Fa-f]{64}-[0-9A-Fa-f]{64}|(?:favorites|history)/[0-9A-Fa-f]{64})\\.bin\\z");
 /// <summary>
 /// Writes to a unique temp file, then moves it over the target. The finally deletes any temp file
 /// left behind when the write or move fails.
 /// </summary>
 internal static void Put(string file,byte[] data)
 {
  Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
  var temp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
  try{File.WriteAllBytes(temp,data);File.Move(temp,file,true);}finally{File.Delete(temp);}
 }
 internal static byte[] Seal(byte[] data,string purpose)
 {
  return WindowsDataProtection.Protect(data,Encoding.UTF8.GetBytes(purpose));
 }
 /// <summary>
 /// Throws InvalidDataException on any violation, so it must pass before anything is applied.
 /// </summary>
 internal static void Validate(WindowsBackup b)
 {
  // Requires version 1, 1 to 2048 accounts and a Libraries object.
  if(b.Version!=1||b.Preferences==null||b.Files==null||b.ManualCodes==null||b.Accounts.ValueKind!=JsonValueKind.Array||b.Accounts.GetArrayLength()<1||b.Accounts.GetArrayLength()>2048||b.Libraries.ValueKind!=JsonValueKind.Object)throw new InvalidDataException();
  var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Each account needs a string Id of 1 to 128 characters from [a-zA-Z0-9_-] and an object
  // Settings. Ids must be unique ignoring case.
  foreach(var a in b.Accounts.EnumerateArray()){var id=a.TryGetProperty("Id",out var idValue)&&idValue.ValueKind==JsonValueKind.String?idValue.GetString()??"":"";if(!a.TryGetProperty("Settings",out var settings)||settings.ValueKind!=JsonValueKind.Object||!Regex.IsMatch(id,"\\A[a-zA-Z0-9_-]{1,128}\\z")||!ids.Add(id))throw new InvalidDataException();}
  // Selected, library keys, manual-code keys and managed keys must all name known accounts. Manual
  // codes must be six digits. A managed value must be 1 to 250 characters long and map back to its
  // key through ProviderPanel.AccountId, and an account cannot have both a manual code and a
  // managed entry.
  if(!ids.Contains(b.Selected)||b.Libraries.EnumerateObject().Any(x=>!ids.Contains(x.Name))||b.ManualCodes.Any(x=>!ids.Contains(x.Key)||!Regex.IsMatch(x.Value,"\\A[0-9]{6}\\z"))||(b.Managed!=null&&b.Managed.Any(row=>!ids.Contains(row.Key)||string.IsNullOrEmpty(row.Value)||row.Value.Length>250||ProviderPanel.AccountId(row.Value)!=row.Key||b.ManualCodes.ContainsKey(row.Key))))throw new InvalidDataException();
  // Uses reflection to require that every property of Options is non-null on the preferences.
  if(b.Preferences is{}prefs)foreach(var prop in typeof(Options).GetProperties())if(prop.GetValue(prefs)==null)throw new InvalidDataException("Invalid preferences");
  // A PIN is checked only when a hash is set: the hash must decode to 32 bytes and the salt to 16.
  // Bad Base64 is rethrown as InvalidDataException.
  if(b.Preferences.PinHash.Length!=0){try{if(Convert.FromBase64String(b.Preferences.PinHash).Length!=32||Convert.FromBase64String(b.Preferences.PinSalt).Length!=16)throw new InvalidDataException("Invalid PIN");}catch(FormatException e){throw new InvalidDataException("Invalid PIN",e);}}
  var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var f in b.Files)
  {
   if(f==null||f.Path==null||!BackupPath.IsMatch(f.Path)||!paths.Add(f.Path))throw new InvalidDataException();
   if(f.Data==null)throw new InvalidDataException();
   // Each file's data must parse as JSON. Protected-history files must hold an array and all other
   // files an object.
   using var j=JsonDocument.Parse(f.Data);
   var expected=f.Path.StartsWith("galreto-protected-history/",StringComparison.Ordinal)?JsonValueKind.Array:JsonValueKind.Object;
   if(j.RootElement.ValueKind!=expected)throw new InvalidDataException("Invalid saved library");
  }
 }
 internal static void ApplyAccounts(PrilaTra.Core.AppState state,WindowsBackup b)
 {
  var accounts=JsonSerializer.Deserialize<List<PrilaTra.Core.AccountProfile>>(b.Accounts,PrilaTra.Core.ConfigStore.Json)??throw new InvalidDataException();
  var libraries=JsonSerializer.Deserialize<Dictionary<string,PrilaTra.Core.AccountLibrary>>(b.Libraries,PrilaTra.Core.ConfigStore.Json)??throw new InvalidDataException();
  // Restored accounts keep no player path and have no playlist update time.
  foreach(var a in accounts){a.Settings.PreferredPlayerPath="";a.LastPlaylistUpdatedUtc=null;}
  // Single cannot fail here, because Validate ensures Selected matches exactly one Id when case is
  // ignored.
  state.Accounts=accounts;state.AccountLibraries=libraries;state.Select(accounts.Single(a=>string.Equals(a.Id,b.Selected,StringComparison.OrdinalIgnoreCase)).Id);b.Player?.Apply(state);
 }
 /// <summary>
 /// Returns "not-queued", "unreadable" or "restored".
 /// </summary>
 internal static string ApplyPending()
 {
  var root=Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT");
  if(string.IsNullOrEmpty(root))return "not-queued";
  var pending=Path.Combine(root,Pending);
  if(!File.Exists(pending))return "not-queued";
  WindowsBackup b;
  try
  {
   // Sealed queue files may exceed the envelope limit by up to 1 MiB.
   if(new FileInfo(pending).Length>BackupEnvelope.Limit+1048576)throw new InvalidDataException();
   var sealedBytes=File.ReadAllBytes(pending);var plain=WindowsDataProtection.Unprotect(sealedBytes,"GALRETO Windows queued restore 1"u8.ToArray());
   // The plaintext buffer is zeroed even when deserialization throws.
   try{b=JsonSerializer.Deserialize<WindowsBackup>(plain)??throw new InvalidDataException();}finally{CryptographicOperations.ZeroMemory(plain);}
   Validate(b);
  }
  catch(Exception e) when(e is JsonException or InvalidDataException or ArgumentException||e.GetBaseException() is CryptographicException)
  {
   // The tick suffix keeps earlier unreadable files. Exceptions of other kinds propagate and leave
   // the queue file in place.
   File.Move(pending,pending+".unreadable-"+DateTime.UtcNow.Ticks);
   Hook.Log("RESTORE_QUEUE_UNREADABLE "+e.GetBaseException().GetType().Name);return "unreadable";
  }
  PrilaTra.Core.ProfileTransaction.Update(root,stage=>
  {
   // All writes go to the stage path given by the transaction, not to root.
   var store=new PrilaTra.Core.ConfigStore(stage);
   var state=store.Load();
   ApplyAccounts(state,b);
   // Clears the channel cache of every restored account.
   foreach(var account in state.Accounts)store.ClearChannelCache(account.Id);
   // Library files are stored sealed with Windows data protection, not as plain JSON.
   foreach(var f in b.Files)Put(Path.Combine(stage,f.Path),Seal(f.Data,"GALRETO 1 favorite bookmarks"));
   Put(Path.Combine(stage,"galreto-settings.json"),JsonSerializer.SerializeToUtf8Bytes(b.Preferences));
   ProviderBindingBackup.StageManualCodes(stage,b.ManualCodes,b.Managed);
   store.Save(state);
   var check=store.Load();
   // Reloads the saved state and compares the selection and account count. On a mismatch it
   // throws.
   if(check.SelectedAccountId!=state.SelectedAccountId||check.Accounts.Count!=state.Accounts.Count)throw new InvalidDataException("Restored profile verification failed.");
   // Removes the pending file's path inside the stage.
   File.Delete(Path.Combine(stage,Pending));
  });
  return "restored";
 }
}
