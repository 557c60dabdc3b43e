/*
 * Fetches optional movie or TV details from a metadata proxy, turns the JSON into a record of
 * display strings with checked image and trailer links, and caches each result for six hours.
 * CollectionIndex filters and orders shelf items by key, taking each item first from the
 * catalogue, then from snapshots, then from history. ConnectionHalo shows a green border while
 * Active and sweeps a bright sliver across it. The sweep runs only while its window is active and
 * the element is visible, lite mode is off and client-area animation is on.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using PrilaTra;

namespace PrilaTra;

/// <summary>Optional cinematic information loaded only after a direct poster/tile bell.</summary>
internal sealed record CinemaStory(string Facts, string Genres, string Director,
    List<(string Name, string Photo)> Cast, string Trailer,
    string Release = "", string Overview = "", string Title = "", string Poster = "", string Backdrop = "",
    string Rating = "")
{
    /// <summary>
    /// One shared client. Redirects are not followed, so a 3xx reply fails in
    /// EnsureSuccessStatusCode, and a request that takes more than 10 seconds fails.
    /// </summary>
    static readonly HttpClient web = new(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Keyed by "tv/123" or "movie/456", with the UTC time the entry was stored.
    /// </summary>
    static readonly ConcurrentDictionary<string, (DateTime At, CinemaStory Value)> cache = new();
    /// <summary>
    /// Gives "" when v is not an object, the key is absent or the value is JSON null; numbers come
    /// back as their raw text.
    /// </summary>
    static string S(JsonElement v, string k) => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(k, out var x) && x.ValueKind != JsonValueKind.Null ? x.ToString() : "";
    /// <summary>
    /// A missing key gives a default element, so chained P and A calls yield nothing instead of
    /// throwing.
    /// </summary>
    static JsonElement P(JsonElement v, string k) => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(k, out var x) ? x : default;
    static IEnumerable<JsonElement> A(JsonElement j) => j.ValueKind == JsonValueKind.Array ? j.EnumerateArray() : [];
    internal static CinemaStory Parse(JsonElement j, string type)
    {
        var genres = string.Join("   ·   ", A(P(j, "genres")).Select(x => S(x, "name")).Where(x => x != ""));
        // TV shows list their creators, and films list crew whose job is Director. Names repeated
        // across entries appear once.
        var people = string.Join(", ", (type == "tv" ? A(P(j, "created_by")) : A(P(P(j, "credits"), "crew")).Where(x => S(x, "job") == "Director")).Select(x => S(x, "name")).Distinct());
        // Keeps at most the first six cast members. A photo link is built only for a path of '/'
        // followed by letters, digits, '-', '.' or '_', so "/a1.jpg" becomes a w500 URL while "/"
        // or "/x?y" give "".
        var cast = A(P(P(j, "credits"), "cast")).Take(6).Select(x => { var p = S(x, "profile_path"); return (Name: S(x, "name"), Photo: p.Length > 1 && p.StartsWith('/') && p.Skip(1).All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? "https://image.tmdb.org/t/p/w500" + p : ""); }).ToList();
        var country = string.Join(", ", type == "tv" ? A(P(j, "origin_country")).Select(x => x.ToString()) : A(P(j, "production_countries")).Select(x => S(x, "name")));
        var raw = type == "tv" ? A(P(j, "episode_run_time")).Select(v => v.ToString()).FirstOrDefault() ?? "" : S(j, "runtime");
        // "45" becomes "45 min", while "0", a negative or a non-number is dropped. An empty
        // country is also dropped, so Facts may be empty.
        var runtime = new[] { int.TryParse(raw, out var m) && m > 0 ? m + " min" : "", country }.Where(x => x != "");
        // Picks the first YouTube trailer whose key is exactly 11 URL-safe characters, or null
        // when there is none.
        var trailer = A(P(P(j, "videos"), "results")).Where(x => S(x, "site") == "YouTube" && S(x, "type") == "Trailer").Select(x => S(x, "key")).FirstOrDefault(x => x.Length == 11 && x.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
        string Img(string key, string size) { var p = S(j, key); return p.Length > 1 && p[0] == '/' && p[1..].All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? "https://image.tmdb.org/t/p/" + size + p : ""; }
        // Parsed with the invariant culture. 7.84 shows as "★ 7.8", and 0 or an unparseable value
        // gives "".
        var rating = double.TryParse(S(j, "vote_average"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) && r > 0 ? "★ " + r.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "";
        return new(string.Join("   ·   ", runtime), genres, people, cast, trailer == null ? "" : "https://www.youtube.com/watch?v=" + trailer, S(j, type == "tv" ? "first_air_date" : "release_date"), S(j, "overview"), S(j, type == "tv" ? "name" : "title"), Img("poster_path", "w500"), Img("backdrop_path", "w1280"), rating);
    }
    internal static async Task<CinemaStory?> Get(Listing l, CancellationToken ct, bool force = false)
    {
        // Returns null for other media types, for ids of zero or below, and whenever that
        // environment variable is "1".
        if (l.MediaType is not ("tv" or "movie") || l.TitleId <= 0 ||
            Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") == "1") return null;
        var key = l.MediaType + "/" + l.TitleId;
        // force skips the cached copy, but the fresh result is still stored.
        if (!force && cache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromHours(6)) return hit.Value;
        // The whole TMDB path and query go escaped into one parameter. The body is streamed, so
        // the size limit below applies before parsing.
        using var r = await web.GetAsync("https://api.prilatraer.example/v1/metadata/tmdb?path=" + Uri.EscapeDataString("/" + key + "?language=en-US&append_to_response=credits,videos"), HttpCompletionOption.ResponseHeadersRead, ct);
        r.EnsureSuccessStatusCode();
        await using var stream = await r.Content.ReadAsStreamAsync(ct);
        byte[] buf = new byte[16 * 1024]; int c;
        using var ms = new MemoryStream();
        // Metadata remains enrichment-only and very strictly bounded.
        while ((c = await stream.ReadAsync(buf, ct)) != 0) { if (ms.Length + c > 2 * 1024 * 1024) throw new IOException(); ms.Write(buf, 0, c); }
        using var doc = JsonDocument.Parse(ms.ToArray());
        var story = Parse(doc.RootElement, l.MediaType);
        // Once more than 80 entries exist, the whole cache is emptied before this one is added.
        if (cache.Count > 80) cache.Clear();
        cache[key] = (DateTime.UtcNow, story);
        return story;
    }
}
/// <summary>
/// Resolves a shelf's ordered identity set from the catalogue, snapshots and history,
/// keeping the requested order.
/// </summary>
internal static class CollectionIndex
{
    /// <summary>
    /// Returns the folder's keys that exist in all, deduplicated case-insensitively in folder
    /// order; a null folder means all. With all {A, b} and folder {B, c, a, A} the result is {B,
    /// a}.
    /// </summary>
    internal static string[] Keys(IEnumerable<string> all, IEnumerable<string>? folder) { var known = all.ToHashSet(StringComparer.OrdinalIgnoreCase); return (folder ?? all).Where(known.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
    internal static List<T> Resolve<T>(IEnumerable<T> catalog, IReadOnlyList<string> order, IEnumerable<KeyValuePair<string, T>> snapshots, IEnumerable<KeyValuePair<string, T>> history, Func<T, string> identity, CancellationToken ct)
    {
        var wanted = order.ToHashSet(StringComparer.OrdinalIgnoreCase); var found = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        if (wanted.Count == 0) return [];
        // TryAdd keeps the first match. The catalogue scan stops once every wanted key is found.
        foreach (var item in catalog) { ct.ThrowIfCancellationRequested(); var key = identity(item); if (wanted.Contains(key)) found.TryAdd(key, item); if (found.Count == wanted.Count) break; }
        // Snapshots and then history only fill keys still missing, because TryAdd never replaces
        // the catalogue's item.
        foreach (var pair in snapshots.Concat(history)) { ct.ThrowIfCancellationRequested(); if (wanted.Contains(pair.Key)) found.TryAdd(pair.Key, pair.Value); }
        // Keys found nowhere are skipped, and a key repeated in order is returned once per repeat.
        return order.Where(found.ContainsKey).Select(k => found[k]).ToList();
    }
}
/// <summary>Connection halo: a 0.28-wide gradient sliver swept across the border every 3 s.
/// The sweep is a DoubleAnimation on one TranslateTransform. It stops while the window is inactive,
/// the halo is hidden, lite mode is on or client-area animation is off.</summary>
public sealed class ConnectionHalo : HorizontalRailBorder
{
    public static readonly DependencyProperty ActiveProperty = DependencyProperty.Register(
        nameof(Active), typeof(bool), typeof(ConnectionHalo),
        new FrameworkPropertyMetadata(false, (d, _) => ((ConnectionHalo)d).Update()));
    public bool Active { get => (bool)GetValue(ActiveProperty); set => SetValue(ActiveProperty, value); }
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Lite is a SelectorSpotlight property, so a change to it on this element must re-check
        // the sweep.
        if (e.Property == SelectorSpotlight.LiteProperty) Update();
    }
    readonly LinearGradientBrush green;
    /// <summary>
    /// X moves in brush-relative units. At -0.28 the 0.28-wide sliver ends at the left edge, and at
    /// 1 it starts at the right edge, so one sweep crosses the whole border.
    /// </summary>
    readonly TranslateTransform travel = new(0.36, 0);
    Window? owner;
    /// <summary>
    /// Records whether the animation is attached, so Update only starts or stops it on a real
    /// change.
    /// </summary>
    bool running;
    public ConnectionHalo()
    {
        IsHitTestVisible = Focusable = false;
        var edge = Color.FromArgb(80, 56, 196, 115);
        var sweep = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(0.28, 0.5), RelativeTransform = travel };
        sweep.GradientStops.Add(new GradientStop(edge, 0));
        sweep.GradientStops.Add(new GradientStop(Color.FromArgb(240, 130, 255, 184), 0.5));
        sweep.GradientStops.Add(new GradientStop(edge, 1));
        green = sweep;
        // Only the stops are frozen. The brush stays unfrozen because its transform is animated.
        green.GradientStops.Freeze();
        Loaded += (_, _) => {
            owner = Window.GetWindow(this);
            if (owner != null) { owner.Activated += WindowChanged; owner.Deactivated += WindowChanged; }
            // The static SystemParameters event is removed again on Unload, because a subscription
            // left in place would keep this control alive.
            SystemParameters.StaticPropertyChanged += SystemChanged; Update();
        };
        Unloaded += (_, _) => {
            if (owner != null) { owner.Activated -= WindowChanged; owner.Deactivated -= WindowChanged; owner = null; }
            // owner is now null, so Update stops the sweep.
            SystemParameters.StaticPropertyChanged -= SystemChanged; Update();
        };
        IsVisibleChanged += (_, _) => Update();
    }
    void WindowChanged(object? sender, EventArgs e) => Update();
    void SystemChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation)) Update(); }
    void Update()
    {
        var brush = Active ? green : null;
        // Assigned only on change to avoid needless property invalidation.
        if (BorderBrush != brush) BorderBrush = brush;
        bool should = Active && IsVisible && owner?.IsActive == true
            && !SelectorSpotlight.GetLite(this) && SystemParameters.ClientAreaAnimation;
        if (running == should) return; running = should;
        // With client-area animation off the halo stays shown but still.
        travel.BeginAnimation(TranslateTransform.XProperty, should ? new DoubleAnimation(-0.28, 1, TimeSpan.FromSeconds(3)) { RepeatBehavior = RepeatBehavior.Forever } : null);
    }
}
