/*
 * Reads a JSON preset holding a name and a URL and adds it once as an account to a state object
 * whose members are reached by reflection. Install first looks for a receipt file beside the
 * store's state file and, if it holds an id, returns that id without touching state. Otherwise it
 * decides whether this is a fresh install and calls Apply. Apply reuses any matching account, or
 * appends a new one, selects it when fresh, and runs the store's Save, undoing its in-memory edits
 * if Save throws. The receipt is written only after Apply returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;

namespace PrilaTra;

internal static class PlaylistPreset
{
	internal const string ReceiptName = "galreto-playlist-1.applied";
	internal const string SeedId = "8f2c433fe7f445fb8962af6d04458576";

	// Exact release contract: 1..100 characters, HTTP(S), authority without
	// userinfo.
	internal record Entry(string Name, string Url);

	/// <summary>
	/// Properties are looked up by name on the runtime type, so state, store, accounts and settings
	/// need only expose public properties with these names.
	/// </summary>
	private static object Get(object o, string k) => o.GetType().GetProperty(k)!.GetValue(o)!;
	private static void Set(object o, string k, object? v) => o.GetType().GetProperty(k)!.SetValue(o, v);
	private static string S(object o, string k) => (string?)Get(o, k) ?? "";

	internal static Entry Read(string path)
	{
		using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
		var root = doc.RootElement;
		var name = root.GetProperty("name").GetString()?.Trim() ?? "";
		var raw = root.GetProperty("url").GetString()?.Trim() ?? "";
		if (name.Length is < 1 or > 100 ||
			!Uri.TryCreate(raw, UriKind.Absolute, out var u) ||
			(u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) ||
			u.UserInfo.Length != 0)
			throw new InvalidDataException("Invalid playlist preset");
		return new(name, raw);
	}

	/// <summary>
	/// Pairs are URL-decoded and sorted, so "?b=2&amp;a=1" and "?a=1&amp;b=2" give the same array
	/// and compare equal.
	/// </summary>
	private static (string, string)[] Query(Uri uri) =>
		uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
			.Select(q => { var p = q.Split('=', 2); return (WebUtility.UrlDecode(p[0]), WebUtility.UrlDecode(p.Length == 2 ? p[1] : "")); })
			.OrderBy(t => t.Item1, StringComparer.Ordinal).ThenBy(t => t.Item2, StringComparer.Ordinal).ToArray();

	/// <summary>
	/// When the account has a parseable M3uUrl, scheme, host, port, path and the unordered query
	/// must agree, and the fragment is ignored. Otherwise a ".../get.php" URL matches the account's
	/// server plus its non-empty username and password taken from the query.
	/// </summary>
	private static bool Same(object settings, Uri u)
	{
		if (Uri.TryCreate(S(settings, "M3uUrl"), UriKind.Absolute, out var old))
			return old.Scheme == u.Scheme && old.IdnHost == u.IdnHost && old.Port == u.Port &&
				old.AbsolutePath == u.AbsolutePath && Query(old).SequenceEqual(Query(u));
		if (!u.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase) ||
			!Uri.TryCreate(S(settings, "ServerUrl"), UriKind.Absolute, out var server)) return false;
		// "/x/get.php" becomes "/x/" and then "/x", which equals a server path "/x/" trimmed the
		// same way. A root server "/" and "/get.php" both reduce to "".
		var basePath = u.AbsolutePath[..^"get.php".Length].TrimEnd('/');
		var q = Query(u);
		var username = S(settings, "Username");
		var password = S(settings, "Password");
		return server.Scheme == u.Scheme && server.IdnHost == u.IdnHost && server.Port == u.Port &&
			server.AbsolutePath.TrimEnd('/') == basePath && username != "" && password != "" &&
			q.Contains(("username", username)) && q.Contains(("password", password));
	}

	internal record Result(string Id, bool Added);

	internal static Result Apply(object state, Entry entry, bool fresh, Action save)
	{
		var accounts = (System.Collections.IList)Get(state, "Accounts");
		var u = new Uri(entry.Url);
		// The first account with the seed id or a matching URL wins, and its id is returned with
		// Added false and no save.
		foreach (var a in accounts.Cast<object>())
			if (S(a, "Id") == SeedId || Same(Get(a, "Settings"), u))
				return new(S(a, "Id"), false); // Matching durable row succeeds without writing or replacing live state.

		// The account type is the list's generic argument and is built with its parameterless
		// constructor. Its Settings object is then filled in place.
		var acc = Activator.CreateInstance(accounts.GetType().GetGenericArguments()[0])!;
		Set(acc, "Id", SeedId);
		Set(acc, "Name", entry.Name);
		Set(Get(acc, "Settings"), "M3uUrl", entry.Url);
		// Previous selection values are captured before any change so the catch below can restore
		// them.
		var oldId = S(state, "SelectedAccountId");
		var oldAccount = Get(state, "Account");
		accounts.Add(acc);
		if (fresh)
		{
			Set(state, "SelectedAccountId", SeedId);
			var settings = Get(acc, "Settings");
			// The live Account gets a copy from a parameterless Clone method when the settings
			// type has one, otherwise the same object.
			Set(state, "Account", settings.GetType().GetMethod("Clone")?.Invoke(settings, null) ?? settings);
		}
		// If Save throws, the new row and the selection are rolled back and the exception is
		// rethrown, so no receipt is written.
		try { save(); }
		catch
		{
			accounts.Remove(acc);
			Set(state, "SelectedAccountId", oldId);
			Set(state, "Account", oldAccount);
			throw;
		}
		return new(SeedId, true);
	}

	internal static string? ReadReceipt(string path)
	{
		if (!File.Exists(path)) return null;
		var id = File.ReadAllText(path).Trim();
		// An empty receipt, or one longer than 128 characters, counts as absent, and the install
		// runs again.
		return id.Length is > 0 and <= 128 ? id : null;
	}

	internal static Result Install(object state, object store, string path)
	{
		var statePath = (string)Get(store, "StatePath");
		var receipt = Path.Combine(Path.GetDirectoryName(statePath)!, ReceiptName);
		var done = ReadReceipt(receipt);
		if (done is not null) return new(done, false);
		// The install is fresh only when neither the state file nor its ".bak" copy exists.
		var fresh = !File.Exists(statePath) && !File.Exists(statePath + ".bak");
		var result = Apply(state, Read(path), fresh, () => store.GetType().GetMethod("Save")!.Invoke(store, new[] { state }));
		// Writing to a unique temp file and then moving it over the receipt keeps a half-written
		// receipt from being read. The finally removes the temp file if either step fails. A crash
		// before this point leaves no receipt, and the next run finds the seed-id row rather than
		// adding it twice.
		var temporary = receipt + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			File.WriteAllText(temporary, result.Id);
			File.Move(temporary, receipt, true);
		}
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
		return result;
	}
}
