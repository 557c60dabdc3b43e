/*
 * Lets requests to loopback addresses bypass any configured proxy during a relay run. This applies
 * both to HttpClient's default proxy and to native code that reads proxy environment variables.
 * PrepareNative saves the current values and applies the change once, and RestoreNative puts the
 * saved values back. The shared lock and the saved array keep the pair idempotent.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PrilaTra;

static class RelayLoopback {
    static readonly object sync = new();
    static IWebProxy previous;
    static string[] saved;
    static readonly string[] nativeVars = [
        "http_proxy", "HTTP_PROXY", "ALL_PROXY", "all_proxy", "no_proxy", "NO_PROXY"];
    [DllImport("libc", SetLastError = true)] static extern int setenv(string name, string value, int replace);
    [DllImport("libc", SetLastError = true)] static extern int unsetenv(string name);
    /// <summary>
    /// On non-Windows systems, each change is mirrored into the C library environment with setenv
    /// or unsetenv, so native code sees the same value. On Windows, only the managed call is made.
    /// </summary>
    static void Set(string key, string value) {
        Environment.SetEnvironmentVariable(key, value);
        if (OperatingSystem.IsWindows()) return;
        if (value == null) unsetenv(key); else setenv(key, value, 1);
    }
    internal static void PrepareNative() {
        lock (sync) {
            // A non-null saved array means the change is already applied; restoring clears it.
            if (saved != null) return;
            previous = HttpClient.DefaultProxy;
            saved = nativeVars.Select(Environment.GetEnvironmentVariable).ToArray();
            try {
                HttpClient.DefaultProxy = new BypassLoopback(previous);
                foreach (var name in nativeVars[..4]) Set(name, null);
                for (var i = 4; i < nativeVars.Length; i++) {
                    var name = nativeVars[i];
                    var old = saved[i];
                    Set(name, (old is { Length: > 0 } ? old + "," : "") + "localhost,127.0.0.1,::1");
                }
            } catch {
                RestoreNative();
                throw;
            }
        }
    }
    internal static void RestoreNative() {
        lock (sync) {
            if (saved == null) return;
            for (var i = 0; i < nativeVars.Length; i++) Set(nativeVars[i], saved[i]);
            HttpClient.DefaultProxy = previous;
            saved = null;
            previous = null;
        }
    }
    sealed class BypassLoopback(IWebProxy upstream) : IWebProxy {
        public ICredentials Credentials { get => upstream.Credentials; set => upstream.Credentials = value; }
        /// <summary>
        /// Returning the uri itself for loopback makes HttpClient connect directly, while every
        /// other uri goes to the previous proxy.
        /// </summary>
        public System.Uri GetProxy(System.Uri uri) => uri.IsLoopback ? uri : upstream.GetProxy(uri);
        public bool IsBypassed(System.Uri uri) => uri.IsLoopback || upstream.IsBypassed(uri);
    }
}
