/*
 * Loads a device's playlist configuration from a remote panel API, turns each enabled row into a
 * PanelAccount, and merges those accounts with previously saved ones through a ProviderBindings
 * record. Read fetches and parses JSON. Resolve caches six-digit code lookups per instance.
 * Inventory validates rows, resolves codes and clears Complete when a lookup fails. Reconcile keys
 * each remote account by a hash of its panel ID, records ownership in Managed and replaces Mirrors
 * only for complete inventories, while ProviderBindingBackup reads and rewrites the bindings JSON
 * file under a root directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;

namespace PrilaTra;

/// <summary>
/// Persisted binding state: Codes maps account IDs to six-digit DNS codes, Managed maps derived
/// account IDs to their panel IDs, Mirrors maps manual account IDs to the managed account they
/// follow, and Deleted holds panel IDs that Reconcile skips.
/// </summary>
internal sealed class ProviderBindings
{
	public Dictionary<string, string> Codes { get; set; } = new();
	public Dictionary<string, string> Managed { get; set; } = new();
	public Dictionary<string, string> Mirrors { get; set; } = new();
	public HashSet<string> Deleted { get; set; } = new();
}

internal sealed class ProviderPanel
{
	private static readonly Uri authority = new("https://api.player-panel.example");
	private System.Net.Http.HttpClient http;
	/// <summary>
	/// Holds one task per code for the life of this instance, so a repeat Resolve returns the first
	/// task whatever its outcome, along with the first caller's token.
	/// </summary>
	private readonly Dictionary<string, Task<string>> lookups;
	/// <summary>
	/// Starts true; Inventory sets it false when a code lookup fails, and nothing here sets it
	/// back.
	/// </summary>
	internal bool Complete { get; private set; }
	public ProviderPanel(System.Net.Http.HttpClient http)
	{
		this.http = http;
		lookups = new();
		Complete = true;
	}
	/// <summary>
	/// Exactly six ASCII digits: "004213" passes, "4213" and "00421a" do not.
	/// </summary>
	internal static bool IsCode(string input) => input.Length == 6 && input.All(char.IsAsciiDigit);
	/// <summary>
	/// Hashes a fixed prefix plus the panel ID and keeps 32 lowercase hex characters, so the same
	/// panel ID always yields the same local ID; ValidManaged checks keys against this.
	/// </summary>
	internal static string AccountId(string panelId) =>
		Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("GALRETO Windows panel\n" + panelId))).ToLowerInvariant()[..32];
	private static string Address(string input, bool xtream)
	{
		var valid = Uri.TryCreate(input, UriKind.Absolute, out var uri) &&
			uri.Scheme is "http" or "https" && uri.UserInfo == "" && uri.Fragment == "" &&
			(!xtream || uri.Query == "");
		if (!valid) throw new InvalidDataException("Invalid playlist endpoint.");
		return xtream ? uri.AbsoluteUri.TrimEnd('/') : input;
	}
	/// <summary>
	/// Missing keys and non-string values both read as "", so a numeric or null field counts as
	/// absent.
	/// </summary>
	private static string Field(JsonElement row, string key) =>
		row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
	/// <summary>
	/// A 20-second deadline linked to the caller's token bounds the headers, the buffering and the
	/// read; a non-success status throws.
	/// </summary>
	private async Task<JsonElement> Read(string path, CancellationToken ct)
	{
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
		deadline.CancelAfter(TimeSpan.FromSeconds(20));
		using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(authority, path));
		req.Headers.Accept.ParseAdd("application/json");
		req.Headers.CacheControl = new() { NoCache = true };
		using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
		response.EnsureSuccessStatusCode();
		// Cap the buffered response at 1 MiB; the same deadline covers the transfer.
		await response.Content.LoadIntoBufferAsync(1_048_576).WaitAsync(deadline.Token);
		using var doc = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(deadline.Token));
		// Cloning detaches the root from the document that the using disposes on return.
		return doc.RootElement.Clone();
	}
	internal Task<string> Resolve(string code, CancellationToken ct)
	{
		// Validating first keeps malformed strings out of the cache.
		if (!IsCode(code)) throw new InvalidDataException("Invalid DNS code.");
		// The task is stored before it completes, so concurrent callers for the same code share
		// one request.
		if (!lookups.TryGetValue(code, out var lookup)) lookups[code] = lookup = ResolveLive(code, ct);
		return lookup;
	}
	private async Task<string> ResolveLive(string code, CancellationToken ct)
	{
		// The code needs no escaping because IsCode admits only digits.
		var record = await Read("/v1/dns/resolve?code=" + code, ct);
		// A missing target reads as "" and fails Address with InvalidDataException.
		return Address(Field(record, "target"), false);
	}
	/// <summary>
	/// A caller that already holds the configuration passes it as verifiedConfig and skips the
	/// request.
	/// </summary>
	internal async Task<List<PanelAccount>> Inventory(string mac, CancellationToken ct, JsonElement? verifiedConfig = null)
	{
		var doc = verifiedConfig ?? await Read("/v1/device/config?mac=" + Uri.EscapeDataString(mac), ct);
		// Requires version exactly 1, an integer config_version, a playlists array, and a device
		// that DeviceAccessClient does not report as blocked right now.
		if (!doc.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number || version.GetInt32() != 1 ||
			!doc.TryGetProperty("config_version", out var cfg) || cfg.ValueKind != JsonValueKind.Number || !cfg.TryGetInt64(out _) ||
			!doc.TryGetProperty("playlists", out var playlists) || playlists.ValueKind != JsonValueKind.Array || DeviceAccessClient.Parse(doc, mac).Blocked(DateTimeOffset.UtcNow))
			throw new InvalidDataException("Incomplete or inactive device configuration.");
		var rows = new List<(JsonElement Row, bool Legacy)>();
		// Rows from playlists come first, then legacy providers rows, with a combined cap: 400
		// playlists plus 101 providers rejects the whole configuration.
		foreach (var field in new[] { "playlists", "providers" })
		{
			if (!doc.TryGetProperty(field, out var values)) continue;
			if (values.ValueKind != JsonValueKind.Array || rows.Count + values.GetArrayLength() > 500) throw new InvalidDataException();
			rows.AddRange(values.EnumerateArray().Select(e => (e, field == "providers")));
		}
		if (!doc.TryGetProperty("playlists", out _) && !doc.TryGetProperty("providers", out _)) throw new InvalidDataException();
		var result = new List<PanelAccount>();
		// IDs compare case-insensitively, so "abc" and "ABC" count as duplicates.
		var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var (row, hasProviderAlias) in rows)
		{
			// An absent enabled counts as enabled; false skips the row and any other non-boolean
			// rejects the configuration.
			if (row.TryGetProperty("enabled", out var enabled))
			{
				if (enabled.ValueKind == JsonValueKind.False) continue;
				if (enabled.ValueKind != JsonValueKind.True) throw new InvalidDataException("Invalid playlist eligibility.");
			}
			var id = Field(row, "id"); var name = Field(row, "name");
			// Returns the first non-empty value among the keys, in order.
			string Text(params string[] keys) => keys.Select(k => Field(row, k)).FirstOrDefault(v => v.Length > 0) ?? "";
			var type = Text("type", "kind").ToUpperInvariant();
			if (type is not ("XTREAM" or "M3U" or "M3U_URL" or "STALKER" or "MAG"))
				throw new InvalidDataException("Unsupported panel playlist.");
			var xtream = type == "XTREAM";
			var portal = type is "STALKER" or "MAG";
			// For Xtream a six-digit dns value is taken as a code; otherwise the first non-empty
			// endpoint field wins.
			var address = xtream && IsCode(Field(row, "dns")) ? Field(row, "dns") : Text("server_url", "m3u_url", "url", "dns");
			// A legacy provider row without an ID gets one derived from its
			// type, endpoint, username and MAC fields.
			var explicitId = id.Length > 0;
			// The hash uses the address before resolution, so a code row keeps its ID when the
			// code's target changes.
			if (hasProviderAlias && !explicitId)
				id = "legacy-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", [type, address, Field(row, "username"), Field(row, "mac")])))).ToLowerInvariant()[..24];
			// IDs must be 1 to 250 characters, and one duplicate rejects the whole inventory.
			if (id.Length is > 250 or 0 || !ids.Add(id)) throw new InvalidDataException("Missing or ambiguous panel ID.");
			var user = xtream ? Field(row, "username") : "";
			// The password is read untrimmed, unlike values read through Field.
			var pass = xtream && row.TryGetProperty("password", out var prop) && prop.ValueKind == JsonValueKind.String ? prop.GetString()! : "";
			if (portal)
			{
				// For portals the MAC replaces any username and is uppercased before validation.
				user = Text("mac_address", "mac", "username").ToUpperInvariant();
				if (!StalkerPortal.ValidMac(user)) throw new InvalidDataException("Invalid portal MAC.");
			}
			if (xtream && (user == "" || pass == "")) throw new InvalidDataException();
			if (IsCode(address))
			try { address = await Resolve(address, ct); }
			catch (Exception) when (!ct.IsCancellationRequested) { Complete = false; continue; }
			else if (!address.Contains("://", StringComparison.Ordinal)) address = "http://" + address;
			var endpoint = Address(address, xtream || portal);
			result.Add(new(id, name == "" ? "Playlist" : name, endpoint, user, pass, xtream) { Stalker = portal, HasPanelId = explicitId });
		}
		return result;
	}

	/// <summary>
	/// Panel-managed entries are never editable; otherwise an ID is editable unless it is bound in
	/// Managed.
	/// </summary>
	internal static bool UserCanEdit(ProviderBindings bindings, string id, bool panelManaged = false) =>
		panelManaged ? false : !bindings.Managed.ContainsKey(id);
	internal static List<string> RemovedManaged(ProviderBindings bindings, IReadOnlyCollection<PanelAccount> inventory, bool complete)
	{
		// An incomplete inventory reports nothing, so a row dropped after a failed lookup is not
		// taken as removed.
		if (!complete) return [];
		var remaining = inventory.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
		// Returns valid Managed keys whose panel ID no longer appears among the inventory's IDs,
		// which here are still panel IDs.
		return bindings.Managed.Where(pair => ProviderBindingBackup.ValidManaged(pair.Key, pair.Value) && !remaining.Contains(pair.Value)).Select(pair => pair.Key).ToList();
	}

	internal static List<PanelAccount> Reconcile(ProviderBindings binding, List<PanelAccount> before, List<PanelAccount> remote, bool complete = true)
	{
		var result = new List<PanelAccount>();
		var nextMirrors = new Dictionary<string, string>();
		// Duplicate IDs in the saved list make ToDictionary throw.
		var previous = before.ToDictionary(a => a.Id);
		var counts = remote.GroupBy(a => a.Connection).ToDictionary(g => g.Key, g => g.Count());
		var managedCounts = before.Where(a => binding.Managed.ContainsKey(a.Id))
			.GroupBy(a => a.Connection).ToDictionary(g => g.Key, g => g.Count());
		foreach (PanelAccount account in remote)
		{
			if (binding.Deleted.Contains(account.Id)) continue;
			var id = AccountId(account.Id);
			// An existing local account with the derived ID is taken over only when Managed
			// already binds it to this panel ID, or when it is unbound and matches in kind, user
			// and password; otherwise it is kept and the remote row is skipped.
			if (previous.TryGetValue(id, out var saved) &&
				binding.Managed.GetValueOrDefault(id) != account.Id &&
				!(!binding.Managed.ContainsKey(id) &&
					saved.Xtream == account.Xtream && saved.Stalker == account.Stalker && saved.User == account.User && saved.Pass == account.Pass))
				continue;
			result.Add(account with { Id = id, HasPanelId = true });
			// Managed is updated before the manual scan, so this account never counts as manual.
			binding.Managed[id] = account.Id;
			// Move only the unambiguous old manual-DNS entry behind this unique panel
			// playlist. A shared legacy provider is deliberately left intact.
			if (complete && account.HasPanelId && account.Xtream && counts[account.Connection] == 1)
			foreach (var manual in before.Where(a => a.Xtream && !binding.Managed.ContainsKey(a.Id) && !binding.Codes.ContainsKey(a.Id)))
			{
				// Manual Xtream accounts with neither a Managed nor a Codes binding that share
				// this account's connection become its mirrors.
				if (manual.Connection == account.Connection) nextMirrors[manual.Id] = account.Id;
				else if (saved is not null && managedCounts.GetValueOrDefault(saved.Connection) == 1 &&
					manual.Connection == saved.Connection && binding.Mirrors.GetValueOrDefault(manual.Id) == account.Id &&
					manual.User == account.User && manual.Pass == account.Pass)
				{
					// A manual account mirrored by a synchronized peer with the same
					// credentials follows the peer's new address. Migrate only the
					// exact unique pair.
					result.Add(manual with { Address = account.Address });
					nextMirrors[manual.Id] = account.Id;
				}
			}
		}
		// Only a complete inventory may replace the mirror mapping; partial
		// results must never erase a retained mapping.
		if (complete) binding.Mirrors = nextMirrors;
		// The result holds only the remote accounts taken over plus the migrated mirror copies.
		return result;
	}
}

internal static class ProviderBindingBackup
{
	private const string FileName = "galreto-provider-bindings.json";
	/// <summary>
	/// Returns Codes entries that are not panel-owned and hold a valid code; a missing file gives
	/// an empty map, and a file holding JSON null throws.
	/// </summary>
	internal static Dictionary<string, string> ExportManualCodes(string root)
	{
		var path = Path.Combine(root, FileName);
		if (!File.Exists(path)) return new();
		var bindings = JsonSerializer.Deserialize<ProviderBindings>(File.ReadAllBytes(path))
			?? throw new InvalidDataException();
		return bindings.Codes.Where(x => !bindings.Managed.ContainsKey(x.Key) && ProviderPanel.IsCode(x.Value)).ToDictionary(p => p.Key, p => p.Value);
	}
	// A managed entry is valid only when its key is the account ID derived from the panel ID.
	internal static bool ValidManaged(string key, string panel) =>
		panel is { Length: > 0 and <= 250 } && panel == panel.Trim() && !panel.Any(char.IsControl) && key == ProviderPanel.AccountId(panel);
	/// <summary>
	/// Invalid pairs are dropped silently, while a null deserialization throws.
	/// </summary>
	internal static Dictionary<string, string> ExportManaged(string root)
	{
		var path = Path.Combine(root, FileName);
		return File.Exists(path) ? JsonSerializer.Deserialize<ProviderBindings>(File.ReadAllBytes(path))?.Managed.Where(p => ValidManaged(p.Key, p.Value)).ToDictionary(p => p.Key, p => p.Value) ?? throw new InvalidDataException() : new();
	}
	/// <summary>
	/// Only Codes and Managed are written; Mirrors and Deleted are staged empty.
	/// </summary>
	internal static void StageManualCodes(
		string stagingRoot,
		Dictionary<string, string> codes,
		// Optional panel-playlist ownership to retain.
		Dictionary<string, string>? managed = null)
	{
		// Keys must be 1 to 128 ASCII letters, digits, hyphens or underscores, and values
		// six-digit codes; any bad entry rejects the whole set.
		if (codes.Any(x => x.Key is not { Length: > 0 and <= 128 } || !x.Key.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') || !ProviderPanel.IsCode(x.Value))) throw new InvalidDataException("Invalid DNS binding.");
		var path = Path.Combine(stagingRoot, FileName);
		managed ??= [];
		// A key may not be both code-bound and managed, which matches how ExportManualCodes
		// filters.
		if (managed.Any(p => !ValidManaged(p.Key, p.Value) || codes.ContainsKey(p.Key))) throw new InvalidDataException("Invalid panel binding.");
		var bindings = new ProviderBindings { Codes = new(codes), Managed = new(managed) };
		Directory.CreateDirectory(stagingRoot);
		// The file is written under a unique temporary name next to the target and then moved over
		// it, so readers see either the old file or the new one; File.Delete ignores the missing
		// temporary file after a successful move.
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(bindings));
			File.Move(temporary, path, overwrite: true);
		}
		finally { File.Delete(temporary); }
	}
}
