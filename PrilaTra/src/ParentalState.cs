using System.Text;
using System.Text.RegularExpressions;

namespace PrilaTra;
// Pure fail-closed parental decision. Keys are built from the account id, the section and the normalised group name.
internal static class ParentalPolicy
{
  static readonly Regex adult = new(@"xxx|adult|18\+|porn|(?<![\p{L}\p{N}])ero|adulte|للكبار", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
  /// <summary>
  /// Base64 keeps '|' out of the encoded parts, so the separators in a key cannot be forged by ids
  /// or group names.
  /// </summary>
  static string Part(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
  internal static string Section(string s) => s.ToLowerInvariant() switch
  {
    "movie" or "movies" => "movies",
    "series" or "episode" or "episodes" => "series",
    "replay" or "replays" or "live" => "live",
    _ => ""
  };
  internal static string Scope(string id, string section) => Part(id) + "|" + Section(section) + "|";
  /// <summary>
  /// Group names are trimmed, normalised and upper-cased so case and spacing variants map to one
  /// key.
  /// </summary>
  internal static string Folder(string id, string section, string group) => Scope(id, section) + Part(group.Trim().Normalize().ToUpperInvariant());
  internal static string Remote(string id, string section, string remote) => Scope(id, section) + "id:" + Part(remote);
  internal static bool Adult(string name) => adult.IsMatch(name);
  // Arabic-Indic and Extended Arabic-Indic digits become ASCII digits; every other character stays.
  internal static string Digits(string s)
  {
    var sb = new StringBuilder(s.Length);
    // Both ranges are ten consecutive code points, so subtracting the base gives the digit: U+0663
    // becomes '3'.
    foreach (var c in s) sb.Append(c is >= '\u06F0' and <= '\u06F9' ? (char)('0' + c - 0x06F0) : c is >= '\u0660' and <= '\u0669' ? (char)('0' + c - 0x0660) : c);
    return sb.ToString();
  }
  internal static bool Missing(string? g) => string.IsNullOrWhiteSpace(g);
}

internal sealed class ParentalSnapshot
{
  readonly HashSet<string> folders;   // locked folder keys
  readonly HashSet<string> grants;    // temporarily unlocked folder keys
  readonly HashSet<string> scopes;    // section scopes that hold at least one lock
  readonly bool enabled;
  internal ParentalSnapshot(bool has, IEnumerable<string> locks, IEnumerable<string> open)
  { enabled = has; folders = [.. locks]; grants = [.. open]; scopes = folders.Select(k => k[..(k.LastIndexOf('|') + 1)]).ToHashSet(); }
  internal bool Enabled => enabled;
  // Returns the protected key only when this item/folder must be blocked.
  // unknownItem: an item without a group waits while its section scope holds any lock.
  internal string? Required(string id, string section, string group, bool unknownItem = false)
  {
    // Disabled, or a section outside movies, series and live, never blocks.
    if (!enabled || ParentalPolicy.Section(section) == "") return null;
    var key = ParentalPolicy.Folder(id, section, group);
    var wait = unknownItem && ParentalPolicy.Missing(group) && scopes.Contains(ParentalPolicy.Scope(id, section));
    // A grant unlocks explicit locks and adult-name matches alike, but only for that exact folder
    // key.
    if (!(folders.Contains(key) || ParentalPolicy.Adult(group) || wait) || grants.Contains(key)) return null;
    return key;
  }
}
