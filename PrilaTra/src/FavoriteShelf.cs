/*
 * Keeps favourites in per-kind folders of sixteen slots each, and maps older folder ids onto those
 * slots. Each row is keyed by kind plus a key from Identity, which tries a series parent first,
 * then a numeric id from a remote-style URL, then a hash of an http(s) URL, and finally a hash of
 * group and title. Folder settings are created on first lookup, so Folder, Folders, Visible and
 * LegacySlot all add entries to Settings. Put and Import remove any row with the same kind and
 * key, then insert the new row at the front.
 */
namespace PrilaTra;
internal sealed record FavoriteSlot(string Kind, int Slot)
{
  public string Name { get; set; } = $"Folder {Slot}"; public bool Hidden { get; set; } public bool Locked { get; set; }
}
internal sealed record SavedFavorite(
  string Kind, string Key, string Title, string Group
)
{ public int Slot { get; init; } = 1; public string Art { get; init; } = ""; public string Remote { get; init; } = ""; public string Parent { get; init; } = ""; public string Extension { get; init; } = ""; public bool SeriesCard { get; init; } public string PathHash { get; init; } = ""; public string Guide { get; init; } = ""; public string ExportScope { get; init; } = ""; public string EndpointProof { get; init; } = ""; public bool Rebound { get; init; } public System.Text.Json.JsonElement? Snapshot { get; init; } }
internal sealed class FavoriteShelf
{
  internal static readonly string[] Kinds = ["Live", "Movie", "Series"];
  /// <summary>
  /// Both capitalised and lowercase spellings map to one kind, and Episode folds into Series. Any
  /// other value gives "", so Identity skips the series branch and checks for "movie" in the remote
  /// test.
  /// </summary>
  internal static string Type(string kind) => kind is "Series" or "Episode" or "series" ? "Series" : kind is "Movie" or "movies" ? "Movie" : kind is "Live" or "live" ? "Live" : "";
  internal static string Hash(string text) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
  internal static string Identity(string kind, string url, string parent, string title, string group = "", bool plain = false)
  {
    // A bare series URL such as "series:42" with no parent becomes parent "42", so the key is
    // "series:42".
    if (Type(kind) == "Series" && parent == "" && url.StartsWith("series:", StringComparison.OrdinalIgnoreCase)) parent = url[7..];
    if (Type(kind) == "Series" && parent != "") return "series:" + parent;
    // The regex drops an episode marker and everything after it: "Show S01E02 Pilot" and "Show
    // 1x03" both become "Show". Every episode of a show in the same group therefore hashes to one
    // key.
    if (Type(kind) == "Series") return "show:" + Hash(string.Join('\n', group.Trim(),
      System.Text.RegularExpressions.Regex.Replace(title, @"[\s._\-:]*\b(?:s\d{1,2}\s*e\d{1,3}|\d{1,2}x\d{1,3})\b.*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim()).ToUpperInvariant());
    string id = LiveReturn.NumericId(url);
    if (!plain && Uri.TryCreate(url, UriKind.Absolute, out Uri? direct) && direct.Segments.Length >= 5
      && direct.Segments[^4].TrimEnd('/').Equals(Type(kind) == "Live" ? "live" : "movie", StringComparison.OrdinalIgnoreCase) && id != "")
      return "remote:" + id;
    if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https")) return "title:" + Hash(string.Join('\n', group.Trim(), title.Trim()).ToUpperInvariant());
    // The whole absolute URI is hashed, so a different query string gives a different key.
    return "stream:" + Hash(uri.AbsoluteUri);
  }
  /// <summary>
  /// Only the path is hashed, so host and query are ignored. Non-http schemes and a bare "/" path
  /// give "".
  /// </summary>
  internal static string PathHash(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme is "http" or "https" && uri.AbsolutePath.Length > 1 ? Hash(uri.AbsolutePath) : "";
  internal static bool SameTitle(string stored, string current) => stored.Trim().Equals(current.Trim(), StringComparison.OrdinalIgnoreCase);
  /// <summary>The colour a kind's tile is drawn in on the favourites hub.</summary>
  internal static string AccentColor(string kind) => kind switch { "Live" => "#A8204D", "Movie" => "#762344", _ => "#7A2544" };
  internal static string Token(string kind, int slot) => kind + ":" + slot;
  internal static bool Parse(string? token, out string kind, out int slot)
  {
    kind = ""; slot = 0;
    // Splitting at most once means "Movie:3:x" leaves "3:x", which fails to parse. The kind is
    // matched case-sensitively, and the outputs stay ""/0 on failure.
    if (token?.Split(':', 2) is not [{ } k, { } s] || !Kinds.Contains(k) || !int.TryParse(s, out int value) || value is < 1 or > 16) return false;
    kind = k; slot = value;
    return true;
  }
  internal FavoriteSlot Folder(string kind, int slot)
  {
    // An unknown kind or a slot outside 1 to 16 throws. A missing entry is stored with the default
    // name "Folder N".
    if (!Kinds.Contains(kind) || slot is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(slot));
    string token = Token(kind, slot);
    if (!Settings.TryGetValue(token, out FavoriteSlot? folder)) Settings[token] = folder = new FavoriteSlot(kind, slot);
    return folder;
  }
  internal FavoriteSlot[] Folders(string kind) => [.. Enumerable.Range(1, 16).Select(i => Folder(kind, i))];
  internal IEnumerable<FavoriteSlot> Visible(string kind) => Folders(kind).Where(f => !f.Hidden);
  internal List<SavedFavorite> In(string kind, int slot) => [.. Items.Where(r => r.Kind == kind && r.Slot == slot)];
  internal SavedFavorite? Find(string kind, string key) => Items.Find(r => r.Kind == kind && r.Key == key);
  /// <summary>
  /// Returns null if the row already sits in a hidden folder. Otherwise a requested or current slot
  /// wins if it is visible. With neither, it takes the first visible folder the callback does not
  /// report locked, then any visible one. It returns null when all are hidden.
  /// </summary>
  internal FavoriteSlot? Destination(SavedFavorite row, int? requested, Func<FavoriteSlot, bool> locked)
  {
    SavedFavorite? current = Find(row.Kind, row.Key);
    if (current is not null && Folder(row.Kind, current.Slot).Hidden) return null;
    if (requested is not null || current is not null)
      return Folder(row.Kind, requested ?? current!.Slot) is { Hidden: false } folder ? folder : null;
    FavoriteSlot[] shelves = [.. Visible(row.Kind)];
    return shelves.FirstOrDefault(f => !locked(f)) ?? shelves.FirstOrDefault();
  }
  internal void Put(SavedFavorite row, int slot) { Folder(row.Kind, slot); Remove(row.Kind, row.Key); Items.Insert(0, row with { Slot = slot }); }
  /// <summary>
  /// Empty or equal values change nothing. Only an EndpointProof match sets Rebound, and Rebound
  /// never turns back off. Returns whether any row was rewritten.
  /// </summary>
  internal bool Rebind(string prior, string next)
  {
    if (prior == next || prior == "" || next == "") return false;
    bool changed = false;
    for (int i = 0; i < Items.Count; i++)
    {
      SavedFavorite row = Items[i];
      bool proof = row.EndpointProof == prior, scope = row.ExportScope == prior;
      if (!proof && !scope) continue;
      Items[i] = row with { EndpointProof = proof ? next : row.EndpointProof, Rebound = proof || row.Rebound, ExportScope = scope ? next : row.ExportScope };
      changed = true;
    }
    return changed;
  }
  internal void Remove(string kind, string key) => Items.RemoveAll(r => r.Kind == kind && r.Key == key);
  internal void Clear(string kind, int slot) => Items.RemoveAll(r => r.Kind == kind && r.Slot == slot);
  /// <summary>
  /// Repeat calls for one old id return the same slot. An empty id returns 1 and records nothing.
  /// </summary>
  internal int LegacySlot(string kind, string oldId, string name, bool hidden, bool locked)
  {
    if (oldId == "") return 1;
    string scoped = kind + "|" + oldId;
    if (OldFolders.TryGetValue(scoped, out int reserved)) return reserved;
    HashSet<int> used = [.. OldFolders.Where(k => k.Key.StartsWith(kind + "|", StringComparison.Ordinal)).Select(v => v.Value)];
    // FirstOrDefault yields 0 when slots 1 to 16 are all taken, so every further old id shares
    // slot 16.
    reserved = Enumerable.Range(1, 16).FirstOrDefault(i => !used.Contains(i)); if (reserved == 0) reserved = 16;
    OldFolders[scoped] = reserved;
    FavoriteSlot folder = Folder(kind, reserved);
    // The old name is applied only when the slot is newly claimed. Hidden and locked are OR-ed in,
    // so they can only switch on.
    if (!used.Contains(reserved) && !string.IsNullOrWhiteSpace(name)) folder.Name = name.Trim();
    folder.Hidden |= hidden; folder.Locked |= locked;
    return reserved;
  }
  /// <summary>
  /// The old folder id behind a slot of a kind, as LegacySlot gave it out: the first one that
  /// claimed the slot when several share slot 16; null when no old folder did.
  /// </summary>
  internal string? LegacyId(string kind, int slot) => OldFolders
    .Where(o => o.Value == slot && o.Key.StartsWith(kind + "|", StringComparison.Ordinal)).Select(o => o.Key[(kind.Length + 1)..]).FirstOrDefault();
  /// <summary>
  /// The hashed key is recorded even when the row is skipped because it already exists, so each
  /// import key takes effect at most once.
  /// </summary>
  internal void Import(string key, SavedFavorite row, int slot)
  { if (Imported.Add(Hash(key)) && Find(row.Kind, row.Key) is null) Put(row, slot); }
  public List<SavedFavorite> Items { get; set; } = [];
  public Dictionary<string, FavoriteSlot> Settings { get; set; } = [];
  /// <summary>
  /// Keys take the form "kind|oldId", and values are the slots LegacySlot handed out.
  /// </summary>
  public Dictionary<string, int> OldFolders { get; set; } = [];
  public HashSet<string> Imported { get; set; } = [];
  public Dictionary<string, string> PendingLegacy { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
