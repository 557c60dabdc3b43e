using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using PrilaTra.Core;

namespace PrilaTra;

/// <summary>
/// Account upkeep: the panel's playlists for this device, device access, cached providers and
/// favorite catalogs of a changed playlist, and the home redraw after an account is saved.
/// </summary>
internal sealed partial class Skin
{
    static class Program
    {
        /// <summary>Bounds a diagnostic call: the source cancels itself after the given time.</summary>
        internal static CancellationTokenSource DiagnosticSource(CancellationTokenSource source, int milliseconds)
        {
            source.CancelAfter(milliseconds);
            return source;
        }
    }

    /// <summary>Redraws the home deck from the saved accounts; the page on screen stays.</summary>
    void Render() => RefreshHome(true);

    /// <summary>
    /// Drops a removed playlist's portal session and the cached providers. Catalog keys hash the
    /// login with the id, so that playlist's entry cannot be told apart: every provider is
    /// rebuilt on next use from its saved lists.
    /// </summary>
    void ForgetProvider(string id)
    {
        RemovePortal(id);
        catalogs.Clear();
    }

    /// <summary>
    /// After a playlist's source changes, its cached shelf is read again and its favorites are
    /// reconciled with the new rows on the next read.
    /// </summary>
    void InvalidateFavoriteCatalog(string id)
    {
        shelves.Remove(ShelfFile(id));
        reconciledPlaylists.Remove(id);
    }

    /// <summary>
    /// Checks the device's access again and tells every open page. The answer is the new state, or
    /// why the check failed.
    /// </summary>
    async Task<string> RefreshDeviceAccess()
    {
        try
        {
            deviceAccess = await DeviceAccessCheckAsync(maintenanceLife.Token);
            deviceAccessChanged?.Invoke();
            return "Device status: " + deviceAccess.Label(DateTimeOffset.UtcNow);
        }
        catch (Exception error)
        {
            Hook.Log("DEVICE_ACCESS_REFRESH " + error.GetBaseException().GetType().Name);
            return "Device status could not be checked. " + SectionDirectory.Summary(error);
        }
    }

    /// <summary>
    /// Brings the panel's playlists for this device into the profile. New and changed ones are
    /// written as panel-managed accounts, manual accounts the panel mirrors follow its address,
    /// and accounts the panel no longer lists are removed; the bindings record which panel
    /// playlist owns each account. True once the panel's list was read and applied.
    /// </summary>
    async Task<bool> SyncDeviceProviders(CancellationToken ct)
    {
        var mac = DeviceMac();
        using var http = RelayCore.Client();
        var config = await new DeviceAccessClient(http).Check(mac, DeviceProof, ct);
        deviceAccess = config.Decision;
        deviceAccessChanged?.Invoke();
        var panel = new ProviderPanel(http);
        // Inventory refuses a blocked or incomplete configuration.
        var remote = await panel.Inventory(mac, ct, config.Payload);
        ct.ThrowIfCancellationRequested();
        var relay = RelayHost.Core != null;
        var store = relay ? new ConfigStore(RelayHost.SettingsRoot) : Host.ProfileStore;
        var state = store.Load();
        var bindings = ReadBindings();
        var before = JsonSerializer.Serialize(bindings);
        var current = ProviderPanel.Reconcile(bindings, PanelInventory(state).ToList(), remote, panel.Complete);
        var removed = ProviderPanel.RemovedManaged(bindings, remote, panel.Complete);
        var changed = false;
        foreach (var account in current)
        {
            var managed = bindings.Managed.ContainsKey(account.Id);
            var row = state.Accounts.Find(a => a.Id == account.Id);
            if (row == null) state.Accounts.Add(row = new AccountProfile { Id = account.Id, Name = account.Name });
            else if (managed && row.Name != account.Name) row.Name = account.Name;
            // Portals keep the marker address, with the portal and MAC where Xtream keeps its
            // server and login; an M3U playlist is its address alone.
            var m3u = account.Stalker ? "http://127.0.0.1:1/galreto-stalker" : account.Xtream ? "" : account.Address;
            var server = account.Stalker || account.Xtream ? account.Address : "";
            if (row.Settings.M3uUrl != m3u || row.Settings.ServerUrl != server || row.Settings.Username != account.User || row.Settings.Password != account.Pass || row.PanelManaged != managed)
            {
                row.Settings.M3uUrl = m3u; row.Settings.ServerUrl = server;
                row.Settings.Username = account.User; row.Settings.Password = account.Pass;
                row.PanelManaged = managed;
                changed = true;
            }
        }
        foreach (var id in removed)
        {
            bindings.Managed.Remove(id);
            changed |= state.Accounts.RemoveAll(a => a.Id == id) > 0;
            state.AccountLibraries.Remove(id);
        }
        if (changed)
        {
            // Playback of a playlist being removed is quiesced before its data goes.
            if (removed.Contains(Selected)) QuiesceNative();
            if (state.Accounts.Count == 0)
                state.Accounts.Add(new AccountProfile { Id = emptyInventoryId, Name = "No playlists",
                    Settings = new AccountSettings { M3uUrl = "http://127.0.0.1:1/galreto-empty" } });
            state.Select(state.Accounts.Any(a => a.Id == state.SelectedAccountId) ? state.SelectedAccountId : state.Accounts[0].Id);
            store.Save(state);
            RelayHost.ApplyProviderChanges(state);
            Bind(window, RelayHost.ProtectedStore ?? store, state.SelectedAccountId);
            foreach (var id in removed) { ForgetProvider(id); RemoveProtectedSource(id); store.ClearChannelCache(id); }
            snapshot = "";
        }
        if (changed || JsonSerializer.Serialize(bindings) != before) WriteBindings(bindings);
        return true;
    }

    static void WriteBindings(ProviderBindings bindings)
    {
        var path = Path.Combine(RelayHost.SettingsRoot, BindingsFile);
        // A uniquely named temporary file replaces the target, so readers see the old file or the
        // whole new one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(bindings));
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Whether a home card shows the given status stripe colour and expiry text.
    /// </summary>
    static bool AccountCardState(System.Windows.UIElement card, string stripe, string text) =>
        Logical(card).OfType<System.Windows.Controls.Border>().Any(b => (b.Background as System.Windows.Media.SolidColorBrush)?.Color.ToString() == stripe)
        && Logical(card).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text == text);

    /// <summary>
    /// The account-card check's provider: answers the status requests of the sample on the loopback
    /// listener until the first three cards have theirs. fixture-1 is active until 2099-11-08,
    /// fixture-2 gives no status, and fixture-3 is disabled and expired on 2020-04-18; any other
    /// card gets no status either.
    /// </summary>
    static async Task ReadFixtureRequest(TcpListener fixture, CancellationToken ct)
    {
        static string Status(string state, int year, int month, int day) =>
            "{\"user_info\":{\"status\":\"" + state + "\",\"exp_date\":\"" + new DateTimeOffset(year, month, day, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds() + "\"}}";
        var answers = new Dictionary<string, string>
        {
            ["fixture-1"] = Status("Active", 2099, 11, 8),
            ["fixture-2"] = "{}",
            ["fixture-3"] = Status("Disabled", 2020, 4, 18),
        };
        var waiting = new HashSet<string>(answers.Keys);
        var buffer = new byte[4096];
        while (waiting.Count > 0)
        {
            using var client = await fixture.AcceptTcpClientAsync(ct);
            using var stream = client.GetStream();
            // The request head ends at the first empty line; a status check has no body.
            var head = new StringBuilder();
            while (!head.ToString().Contains("\r\n\r\n", StringComparison.Ordinal))
            {
                var read = await stream.ReadAsync(buffer, ct);
                if (read == 0) break;
                head.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
            var target = head.ToString().Split(' ') is { Length: > 1 } parts ? parts[1] : "/";
            var user = System.Web.HttpUtility.ParseQueryString(new Uri(new Uri("http://127.0.0.1/"), target).Query)["username"] ?? "";
            waiting.Remove(user);
            var body = Encoding.UTF8.GetBytes(answers.GetValueOrDefault(user, "{}"));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"), ct);
            await stream.WriteAsync(body, ct);
        }
    }
}
