/*
 * Chooses the path a playlist status check takes, and the identity under which its result is kept.
 * With no relay core, the check goes direct with a login whose server and credentials are hashed
 * into the identity. With a core, it goes through the relay, and the route is keyed to the core's
 * expiry. Matches lets a caller drop results fetched under a different identity or route.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrilaTra;

internal sealed class PlaylistStatusRoute
{
	internal string Identity { get; }
	internal string Route { get; }
	internal bool Eligible => Login is not null;
	internal bool Ready { get; }
	internal bool Protected { get; }
	internal LiveLogin? Login { get; }

	private PlaylistStatusRoute(string identity, string route, LiveLogin? login, bool ready, bool guarded)
	{
		Identity = identity;
		Route = route;
		Login = login;
		Ready = ready;
		Protected = guarded;
	}

	/// <summary>
	/// The fields are JSON-serialized before hashing, so ("ab","c") and ("a","bc") hash
	/// differently.
	/// </summary>
	internal static string Hash(params string[] fields) =>
		Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(fields)));

	internal static PlaylistStatusRoute Resolve(string id, RelayCore? core, RelayGateway? gateway, Func<LiveLogin?> direct)
	{
		if (core is null)
		{
			var login = direct();
			return new(Hash(id, login?.Server.AbsoluteUri ?? "", login?.User ?? "", login?.Pass ?? ""),
				"direct", login, login is not null, false);
		}
		// A relay route is Ready only when the core has an expiry and the bound login points at a
		// loopback server. The route text embeds the expiry ticks, so a changed expiry makes
		// Matches fail for older results.
		var boundLogin = gateway?.SectionLogin(id); var decided = core.Metrics.Expiry;
		return new(gateway?.StatusIdentity(id) ?? Hash(id, "unbound"), "relay:" + decided?.UtcTicks.ToString(CultureInfo.InvariantCulture),
			boundLogin, decided is not null && boundLogin?.Server.IsLoopback == true, true);
	}

	internal bool Matches(PlaylistStatusRoute other) => Identity == other.Identity && Route == other.Route;
}
