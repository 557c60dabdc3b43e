/*
 * Switches the player between its direct profile and a protected relay run, and keeps the run's
 * state in static fields. Prepare pins the settings root and reads whether the last session ended
 * connected. ActivateProtected takes a Candidate whose core was checked beforehand. It rewrites
 * every provider account to point at a local RelayGateway, saves that profile in a fresh run
 * directory, and then publishes Core, Gateway and the stores. The reflection helpers read and
 * build the app's own state and store objects by property name. LeaveProtected undoes the switch,
 * and a non-null Core is what the entry points test for an active run.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PrilaTra.Core;

namespace PrilaTra;

static class RelayHost {
    static string run;
    internal static string Device { get; private set; } = "";
    /// <summary>
    /// Once Original is set, the environment variable is no longer read. With neither present,
    /// every settings access throws IOException.
    /// </summary>
    internal static string SettingsRoot => Original ?? Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT")
        ?? throw new IOException();
    /// <summary>
    /// Stored only as the presence of a marker file, so deleting the file turns auto-connect off;
    /// its content is never read.
    /// </summary>
    internal static bool AutoConnect {
        get => File.Exists(Path.Combine(SettingsRoot, "galreto-vpn-autoconnect.on"));
        set { var p = Path.Combine(SettingsRoot, "galreto-vpn-autoconnect.on"); if (value) File.WriteAllText(p, "on"); else File.Delete(p); }
    }
    internal static bool OpenVpnOnStart { get; set; }
    internal static string Flag => Path.Combine(SettingsRoot, "galreto-relay.on");
    internal static string Country {
        // Falls back to "auto" when no file exists. The setter accepts only 1 to 64 letters,
        // digits, underscores or hyphens and throws InvalidDataException otherwise.
        get { var p = Path.Combine(SettingsRoot, "galreto-vpn-country.txt"); return File.Exists(p) ? File.ReadAllText(p).Trim() : "auto"; }
        set { if (!Regex.IsMatch(value, "^[a-zA-Z0-9_-]{1,64}$")) throw new InvalidDataException(); File.WriteAllText(Path.Combine(SettingsRoot, "galreto-vpn-country.txt"), value); }
    }
    /// <summary>
    /// P yields null for a null object or a missing property, and T turns that into an empty
    /// string. S, by contrast, requires the property to exist and be writable.
    /// </summary>
    static object P(object o, string n) => o?.GetType().GetProperty(n)?.GetValue(o);
    static string T(object o, string n) => P(o, n)?.ToString() ?? "";
    static void S(object o, string n, object v) => o.GetType().GetProperty(n).SetValue(o, v);
    /// <summary>
    /// Returns the device address kept in a file under root, creating it on first use and checking
    /// its form on every read.
    /// </summary>
    internal static string Identity(string root) {
        var path = Path.Combine(root, "galreto-relay-device.txt");
        if (!File.Exists(path)) {
            var bytes = RandomNumberGenerator.GetBytes(6);
            // Clears the two low bits of the first byte and sets bit 1, which gives a locally
            // administered unicast MAC; 0xFF becomes 0xFE, and 0x01 becomes 0x02.
            bytes[0] = (byte)((bytes[0] & 0xFC) | 0x02);
            var mac = string.Join(':', bytes.Select(x => x.ToString("X2")));
            // Writes to a unique temporary file, then moves it without overwriting, so two
            // processes racing here read the same address. The loser's IOException is ignored
            // because the winner's file exists, and the finally removes any leftover temporary
            // file.
            var temporary = path + "." + Guid.NewGuid().ToString("N");
            try { File.WriteAllText(temporary, mac); File.Move(temporary, path, false); }
            catch (IOException) when (File.Exists(path)) { }
            finally { File.Delete(temporary); }
        }
        var result = File.ReadAllText(path).Trim();
        // Requires six colon-separated pairs of uppercase hex, the form written above. A truncated
        // or hand-edited file throws rather than producing a new identity.
        if (!Regex.IsMatch(result, "^([0-9A-F]{2}:){5}[0-9A-F]{2}$")) throw new IOException("Invalid device identity.");
        return result;
    }
    /// <summary>
    /// RetireTraffic installs a fresh source before cancelling the old one, so work holding an
    /// earlier token stops while later readers get an uncancelled token.
    /// </summary>
    static CancellationTokenSource lifetime = new();
    internal static CancellationToken TrafficLifetime => lifetime.Token;
    internal static void RetireTraffic() => Interlocked.Exchange(ref lifetime, new()).Cancel();
    internal static string Original;
    internal static object OriginalState;
    internal static object ProtectedStore;
    internal static RelayCore Core;
    internal static RelayGateway Gateway;
    internal static bool StartupProtected;
    /// <summary>This device's address, the identity the licence and its transfers are bound to.</summary>
    internal static string AppIdentity => Identity(SettingsRoot);
    /// <summary>
    /// Holds a RelayCore built before the switch together with that profile's provider rows, so the
    /// connection can be checked first and then handed to ActivateProtected.
    /// </summary>
    internal sealed class Candidate {
        RelayAccount[] rows;
        readonly object sync = new();
        DateTime stamp;
        IReadOnlyList<RelayAccount> cached;
        internal RelayCore Core { get; }
        internal Candidate(object state, HttpClient client = null) {
            rows = AccountRows(state);
            // The core is given Visible as a delegate rather than a fixed list, so it follows
            // hidden and sample playlists as the options change.
            Core = new(client ?? RelayCore.Client(), Identity(SettingsRoot), Visible, null);
            Core.Audit = line => Hook.Log("VPN " + line);
        }
        internal IReadOnlyList<RelayAccount> Visible() {
            lock (sync) {
                // The filtered list is cached against the options file's last write time. It is
                // rebuilt when that time changes or when Replace clears it.
                var changed = File.GetLastWriteTimeUtc(Options.FilePath());
                if (cached != null && stamp == changed) return cached;
                var options = Options.Read();
                stamp = changed;
                // Drops profiles that the options list as hidden and any that Options.IsSample
                // flags by name and URL.
                return cached = rows.Where(a => !options.HiddenProfiles.Contains(a.Key)
                    && !Options.IsSample(a.Name, a.Url)).ToArray();
            }
        }
        internal bool ReadyForSwitch() {
            var state = Core.Read();
            return RelayActivationPolicy.CanActivate(Core.Connected,
                state.Connected, Core.InactiveSubscription);
        }
        internal bool Matches(object state) {
            // ActivateProtected refuses a candidate whose rows no longer equal, element by element
            // and in order, the rows read from the current state.
            lock (sync) return rows.SequenceEqual(AccountRows(state));
        }
        internal void Replace(RelayAccount[] current) {
            lock (sync) { rows = current; cached = null; }
        }
        /// <summary>
        /// Disposes the core's HTTP client even when stopping throws.
        /// </summary>
        internal async Task Discard() {
            try { await Core.Stop(); }
            finally { Core.Web.Dispose(); }
        }
    }
    internal static void Prepare() {
        // Production scope is exact (v1.1.48): never alter any other WPF build.
        if (Environment.GetEnvironmentVariable("GALRETO_PRODUCTION_VERSION") != "1.1.48") return;
        Original = SettingsRoot;
        // Protected start needs both auto-connect and the flag that ActivateProtected writes with
        // the text connected-v2; any other flag content means direct mode.
        StartupProtected = AutoConnect && File.Exists(Flag)
            && File.ReadAllText(Flag).Trim() == "connected-v2";
        Hook.Log("VPN_START mode=" + (StartupProtected ? "protected" : "direct"));
        // At exit, the gateway is disposed, the core gets up to 2000 ms to stop, and the run
        // directory is removed. Any failure is swallowed so that exit continues.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => {
            try {
                Gateway?.Dispose();
                Core?.Stop().Wait(2000);
                if (run != null) Directory.Delete(run, true);
            } catch { }
        };
    }
    static Action<object> updateProtectedAccounts;
    internal static void ApplyProviderChanges(object savedCanonicalState) {
        // Does nothing without an active run. Otherwise, the closure set by ActivateProtected
        // re-reads the accounts and rewrites the protected profile.
        if (Core != null) updateProtectedAccounts?.Invoke(savedCanonicalState);
    }
    /// <summary>
    /// The two placeholder URLs are skipped. An empty M3uUrl marks an Xtream row, which takes
    /// ServerUrl instead. Rows without an absolute http or https URL, or whose Id is not 1 to 128
    /// letters, digits, underscores or hyphens, are dropped silently.
    /// </summary>
    static RelayAccount[] AccountRows(object orig) {
        var accounts = new List<RelayAccount>();
        foreach (var a in (IEnumerable)P(orig, "Accounts")) {
            var x = P(a, "Settings");
            var url = T(x, "M3uUrl");
            if (url == "http://127.0.0.1:1/galreto-stalker" || url == "http://127.0.0.1:1/galreto-empty") continue;
            var xtream = url.Length == 0; if (xtream) url = T(x, "ServerUrl");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) continue;
            var id = T(a, "Id"); if (!Regex.IsMatch(id, "^[a-zA-Z0-9_-]{1,128}$")) continue;
            accounts.Add(new(id, T(a, "Name"), url, T(x, "Username"), T(x, "Password"), xtream));
        }
        return accounts.ToArray();
    }
    /// <summary>
    /// Replaces the account list with one entry per visible row, created from the list's own
    /// element type. Xtream rows point at the gateway origin, using the row key as username and the
    /// gateway's password for that key. M3U rows get the gateway's import URL.
    /// </summary>
    static void FillAccounts(object state, IReadOnlyList<RelayAccount> visible, RelayGateway gate, string sel) {
        var accounts = (IList)P(state, "Accounts");
        accounts.Clear();
        var tp = accounts.GetType().GetGenericArguments()[0];
        void add(string key, string name, string url, string user = "", string pass = "") {
            var dst = Activator.CreateInstance(tp);
            S(dst, "Id", key); S(dst, "Name", name);
            var x = P(dst, "Settings");
            // An empty user selects the M3U form. Xtream rows pass their key, which AccountRows
            // requires to be non-empty, so they never take this branch.
            if (user == "") S(x, "M3uUrl", url); else { S(x, "ServerUrl", url); S(x, "Username", user); S(x, "Password", pass); }
            accounts.Add(dst);
        }
        foreach (var account in visible) add(account.Key, account.Name,
            account.Xtream ? gate.Origin : gate.ImportUrl(account), account.Xtream ? account.Key : "", account.Xtream ? gate.PasswordFor(account.Key) : "");
        // A connection is deterministic even when every playlist is hidden.
        if (accounts.Count == 0) add("no-visible-playlists", "No visible playlists", gate.Origin + "/unavailable");
        S(state, "BuiltInAccountsVersion", 2);
        // Keeps the prior selection when its id is still present and otherwise takes the first
        // entry. Account receives a Clone of that entry's Settings, not the same object.
        var selected = accounts.Cast<object>().FirstOrDefault(a => T(a, "Id") == sel) ?? accounts[0];
        S(state, "SelectedAccountId", T(selected, "Id"));
        var selectedSettings = P(selected, "Settings");
        S(state, "Account", selectedSettings.GetType().GetMethod("Clone").Invoke(selectedSettings, null));
    }
    /// <summary>
    /// Used when restoring at startup: the candidate is built here from the saved state, the
    /// ReadyForSwitch check is skipped, and the flag is left as it is.
    /// </summary>
    internal static void EnterProtected(object orig, Type storeType) {
        if (Core == null) ActivateProtected(orig, storeType, new(orig), true);
    }
    internal static void ActivateProtected(object orig, Type storeType, Candidate candidate, bool restoring = false) {
        // Throws before anything is touched if a run is already active, the rows changed since the
        // candidate was made, or, for a user switch, the core is not ready.
        if (Core != null || !candidate.Matches(orig) || !restoring && !candidate.ReadyForSwitch())
            throw new InvalidOperationException("The verified connection or playlist changed.");
        Original = SettingsRoot;
        Directory.CreateDirectory(Original);
        Device = Identity(Original);
        // Each run gets its own directory under local application data, named by a fresh GUID.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GALRETO Player", "RelayRuns", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(path, "accounts"));
        RelayAccount[] accounts;
        object store; RelayGateway gate = null;
        try {
            // Proxy settings are changed to let loopback through before the gateway exists; the
            // catch below puts them back.
            RelayLoopback.PrepareNative();
            accounts = AccountRows(orig);
            var core = candidate.Core;
            gate = new(core, accounts);
            var protectedState = Activator.CreateInstance(orig.GetType());
            FillAccounts(protectedState, candidate.Visible(), gate, T(orig, "SelectedAccountId"));
            // Only these preferences carry over, and each only when the new state can write it and
            // the original has it.
            foreach (var name in new[] { "PlaybackBufferMs", "ReconnectAttempts", "VolumeLevel", "Muted",
                "DarkMode", "EpgEnabled", "TimeshiftEnabled", "TimeshiftSeconds", "PreferredAudioLanguage", "PreferredSubtitleLanguage" })
                if (protectedState.GetType().GetProperty(name)?.CanWrite == true && orig.GetType().GetProperty(name) is not null) S(protectedState, name, P(orig, name));
            store = Activator.CreateInstance(storeType, path);
            storeType.GetMethod("Save").Invoke(store, new[] { protectedState });
            // Runs on ApplyProviderChanges. It swaps the rows in the candidate and the gateway,
            // and removes saved library entries for every old row that Except finds absent from
            // the new set. It then rebuilds the account list and saves it.
            updateProtectedAccounts = changed => {
                var next = AccountRows(changed);
                var removed = accounts;
                accounts = next;
                candidate.Replace(next);
                gate.ReplaceAccounts(next);
                var latest = storeType.GetMethod("Load").Invoke(store, null);
                if (P(latest, "AccountLibraries") is IDictionary buffers)
                    foreach (var account in removed.Except(next)) buffers.Remove(account.Key);
                FillAccounts(latest, candidate.Visible(), gate, T(latest, "SelectedAccountId"));
                storeType.GetMethod("Save").Invoke(store, new[] { latest });
                OriginalState = changed;
            };
            // Only a user switch writes the flag, and Prepare reads it at the next start to
            // restore protected mode.
            if (!restoring) File.WriteAllText(Flag, "connected-v2");
            // Traffic started on the direct route is cancelled before the relay is published.
            RetireTraffic();
            // Core is assigned last because a non-null Core marks an active run for the other
            // entry points.
            OriginalState = orig; ProtectedStore = store; run = path; Gateway = gate; Core = core;
        } catch {
            gate?.Dispose();
            updateProtectedAccounts = null;
            RelayLoopback.RestoreNative();
            // The candidate is stopped here only when EnterProtected created it; otherwise the
            // caller still owns it.
            if (restoring) candidate.Discard();
            try { Directory.Delete(path, true); } catch { }
            throw;
        }
    }
    internal static void RememberSelection(string id) {
        // Returns early without a run, when the id is already selected, or when the id is missing
        // from the original accounts or from the loaded state.
        if (OriginalState == null || T(OriginalState, "SelectedAccountId") == id || ProtectedStore == null) return;
        if (((IEnumerable)P(OriginalState, "Accounts")).Cast<object>().All(a => T(a, "Id") != id)) return;
        var store = Activator.CreateInstance(ProtectedStore.GetType(), new object[1]);
        var latest = store.GetType().GetMethod("Load").Invoke(store, null);
        var account = ((IEnumerable)P(latest, "Accounts")).Cast<object>().FirstOrDefault(a => T(a, "Id") == id);
        if (account == null) return;
        S(latest, "SelectedAccountId", id);
        var settings = P(account, "Settings");
        // Account gets a Clone of the chosen entry's settings so that it matches
        // SelectedAccountId.
        S(latest, "Account", settings.GetType().GetMethod("Clone").Invoke(settings, null));
        store.GetType().GetMethod("Save").Invoke(store, [latest]);
        OriginalState = latest;
    }
    /// <summary>
    /// A change to the original profile while a protected run keeps its own: the latest original
    /// state is loaded, changed and saved, and becomes the state the run reads, as
    /// RememberSelection does.
    /// </summary>
    internal static T ChangeOriginal<T>(Func<object, T> change) {
        // Needs an active run, since ProtectedStore supplies the store type, and the store is
        // opened on Original. If change throws, nothing is saved.
        var store = Activator.CreateInstance(ProtectedStore.GetType(), new object[] { Original });
        var latest = store.GetType().GetMethod("Load").Invoke(store, null);
        var result = change(latest);
        store.GetType().GetMethod("Save").Invoke(store, [latest]);
        OriginalState = latest;
        return result;
    }
    internal static void LeaveProtected() {
        // Returns when no run is active, so a second call does nothing.
        if (Core is not { } core) return;
        File.Delete(Flag);
        // Both markers are removed so the next start is direct.
        File.Delete(Path.Combine(SettingsRoot, "galreto-connect-once"));
        RetireTraffic();
        // The run path is copied before run is cleared so that Stop can still delete it.
        var path = run;
        Gateway?.Dispose(); RelayLoopback.RestoreNative();
        // Statics are cleared before the core stops, so callers see direct mode at once while Stop
        // finishes in the background.
        Gateway = null; Core = null;
        updateProtectedAccounts = null;
        OriginalState = null; ProtectedStore = null; run = null;
        _ = Stop();
        async Task Stop() {
            try { await core.Stop(); }
            finally {
                core.Web.Dispose();
                // IO and permission errors while deleting the run directory are ignored.
                if (path != null) try { Directory.Delete(path, true); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
