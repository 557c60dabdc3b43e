using System.Globalization;
using System.Text.Json.Nodes;

namespace PrilaTra;

internal sealed partial class RelayCore
{
    // Runs only through ConnectShared, so one attempt at a time. It never throws: callers do not
    // await it, and the outcome is read from Status, InactiveSubscription and Read().
    private async Task Connect(string location, CancellationToken ct)
    {
        CancellationTokenSource life;
        lock (sync)
        {
            lifecycle = life = CancellationTokenSource.CreateLinkedTokenSource(ct);
            InactiveSubscription = false;
            verification.Clear();
        }
        var token = life.Token;
        // Only Stop holds operations meanwhile, and it sets its own phase.
        try { await operations.WaitAsync(token); }
        catch (OperationCanceledException) { return; }
        Phase("CHECKING");
        Session? s = null;
        bool published = false;
        try
        {
            // A replaced route is closed first, so two sessions never carry provider traffic.
            await Drop();
            long generation; lock (sync) generation = epoch;
            Log("Checking the GALRETO VPN subscription for this Windows device.");
            var r = await Request(Query(api, "/v1/vpn/entitlement", ("mac", mac), ("platform", "windows")), HttpMethod.Get, null, 131_072, token);
            Ok(r, "Entitlement");
            var root = Json(r.Text);
            // An entitlement without a location list keeps the list the panel already has.
            if (ParseLocations(root) is { Count: > 0 } found) DiscoveredLocations = found;
            var (nodes, relay) = Nodes(root, location);
            // "auto" is an ordered failover set: the first relay that opens a session is used.
            foreach (var node in nodes)
            {
                Reply? open = null; JsonNode? reply = null;
                try
                {
                    open = await Request(Query(node.Base, "/v1/session/open", ("client", "windows"), ("zt", relay)), HttpMethod.Post, new { }, 65_536, token);
                    if (open.Code is >= 200 and <= 299) reply = Json(open.Text) as JsonObject;
                }
                catch when (!token.IsCancellationRequested) { }
                var id = V(reply, "id");
                CheckLine("Server: " + node.Name + ": " + (open is null ? "UNREACHABLE · full route not measured"
                    : (open.Code is < 200 or > 299 ? Access(true, open.Code, open.Text) : id == "" ? "INVALID RESPONSE" : "OK") +
                      " · HTTP " + open.Code + " · full route " + open.Ms + " ms"));
                if (id == "") continue;
                s = new()
                {
                    Node = node, Token = relay, Id = id, Lifetime = new(), ClientMs = open!.Ms,
                    // Without an interval from the relay, heartbeats still run so a lost session is noticed.
                    Interval = int.TryParse(V(reply, "heartbeat_interval"), out var every) && every > 0 ? every : 30,
                    Telemetry = V(reply, "telemetry") == "true", Bridge = V(reply, "bridge") == "true",
                    Panel = reply!["panel"] as JsonArray,
                    Expiry = DateTimeOffset.TryParse(V(reply, "expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var end) ? end : null,
                };
                break;
            }
            if (s is null) throw new IOException("No relay opened a session.");
            Phase("COMPARING");
            var accounts = Visible();
            lock (sync) { lastScope = accounts.ToHashSet(); scopeChanged = false; }
            var throttled = new HashSet<string>();
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Comparisons delay the connection by at most the budget. A playlist the budget cut
                // short registers on demand later instead of being refused for the whole session.
                budget.CancelAfter(PlaylistComparisonBudget);
                foreach (var a in accounts)
                {
                    try { budget.Token.ThrowIfCancellationRequested(); await Check(s, a, s.Panel, throttled, budget.Token); }
                    catch when (budget.IsCancellationRequested && !token.IsCancellationRequested)
                    { if (!s.Ids.ContainsKey(a)) s.Retryable.Add(a); }
                }
            }
            int accepted;
            lock (sync)
            {
                token.ThrowIfCancellationRequested();
                if (epoch != generation) throw new IOException("Protected session changed.");
                accepted = s.Passed.Count;
                s.Since = DateTimeOffset.UtcNow;
                active = s;
            }
            published = true;
            Phase("CONNECTED");
            Log("Connected through " + s.Node.Name + " · " + accepted + " of " + accounts.Count + " visible playlists accepted.");
            _ = Pulse(s);
            _ = SampleAndMonitor(s);
        }
        catch (Exception) when (token.IsCancellationRequested) { Phase("OFF"); }
        catch (InactiveVpn x)
        {
            InactiveSubscription = true;
            Phase("CONNECTION FAILED"); Log(x.Message);
        }
        catch (Exception x)
        {
            Phase("CONNECTION FAILED"); Log("Connection failed: " + Clean(x.Message));
        }
        finally
        {
            if (s is not null && !published) _ = Close(s);
            operations.Release();
        }
    }
}
