/*
 * Collects the playback-preference helpers, the subtitle styling records and a loopback HTTP
 * fixture server. The static helpers derive storage keys, choose channel sound and tracks, clamp
 * delays and label playlist sources. SubtitleAppearance turns its settings into freetype media
 * options, which MediaStyleHook adds to media objects by reflection whenever a watched event fires
 * on the attached target. PatternHost answers HTTP requests on a random loopback port with a
 * generated playlist, a small image, endless live streams and byte-ranged MP4 files read from a
 * directory, and exposes counters and signals that let callers observe or hold specific requests.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LibVLCSharp.Shared;
using PrilaTra.Core;

namespace PrilaTra;

internal static class PlayerPrefs
{
	/// <summary>
	/// Hashes account and item joined by a newline with SHA-256 and returns 64 uppercase hex
	/// characters, so ("ab","c") and ("a","bc") give different keys.
	/// </summary>
	internal static string Key(string account, string item) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account + "\n" + item)));
	/// <summary>
	/// The transient sound wins only when the current key matches its key exactly and it is
	/// non-null; otherwise the saved sound, possibly null, is returned.
	/// </summary>
	internal static ChannelSound EffectiveSound(string currentKey, string transientKey, ChannelSound transient, ChannelSound saved)
		=> (StringComparer.Ordinal.Equals(currentKey, transientKey) ? transient : null) ?? saved;

	/// <summary>
	/// A subtitle Id of -1 is returned unchecked. Otherwise the picked Id is kept if a track has
	/// that Id and a matching name (any name if picked is empty). Failing that, a name-only match
	/// counts only if exactly one track has it: picked (3,"English") against [(5,"english")] gives
	/// 5, while two "English" tracks give null.
	/// </summary>
	internal static int? Resolve(TrackChoice picked, IReadOnlyList<TrackChoice> tracks, bool subtitle)
		=> subtitle && picked.Id == -1 ? -1 : tracks.Any(t => t.Id == picked.Id && (picked.Name == "" || StringComparer.OrdinalIgnoreCase.Equals(t.Name, picked.Name))) ? picked.Id
			: tracks.Where(t => picked.Name != "" && StringComparer.OrdinalIgnoreCase.Equals(t.Name, picked.Name)).ToArray() is [var match] ? match.Id : null;
	/// <summary>
	/// Clamps to ±5000 ms before widening to microseconds: 7000 gives 5000000 and -120 gives
	/// -120000.
	/// </summary>
	internal static long DelayUs(int ms) => Math.Clamp(ms, -5000, 5000) * 1000L;

	internal static string? PublicSource(string url) => url switch
	{
		"https://iptv-org.github.io/iptv/index.country.m3u" => "IPTV-org · by country",
		"https://bestiptv.hacks.tools/api/download?type=all&slug=index" => "BestIPTV Hacks · all channels",
		_ => null
	};

	/// <summary>
	/// Known sources show their label above the URL; other absolute URLs with a host show the host
	/// in IDN (punycode) form, and anything else falls back to a generic label.
	/// </summary>
	internal static string SourceLabel(string url) => PublicSource(url) is { } label ? label + "\n" + url
		: Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host != "" ? "Provider: " + uri.IdnHost : "Provider account";
}

internal sealed record DiagnosticCell(string Value, string Note);
internal sealed record ChannelSound(TrackChoice Audio, TrackChoice Subtitle, int DelayMs);

internal sealed record TrackChoice(int Id, string Name);

internal sealed record SubtitleAppearance(
	int Size = 100,
	string Color = "YELLOW",
	string Background = "TRANSPARENT",
	int Transparency = 0)
{
	internal string[] VlcOptions()
	{
		// Unlisted names, including "TRANSPARENT", map to 0.
		int ColorCode(string c) => c switch { "YELLOW" => 0xffff00, "CYAN" => 0x00ffff, "GREEN" => 0x00ff00,
			"MAGENTA" => 0xff00ff, "WHITE" => 0xffffff, "DARK_GRAY" => 0x202020, _ => 0 };
		// Transparency becomes an opacity from 255 down to 0: 0 gives 255 and 50 gives 127 by
		// integer division.
		int fg = 255 * (100 - Math.Clamp(Transparency, 0, 100)) / 100;
		// Font size is 1600 divided by the size clamped to 80–160, so 100 gives 16, 80 gives 20
		// and 160 gives 10. A transparent background gets opacity 0 whatever the foreground
		// opacity.
		return [":freetype-rel-fontsize=" + Math.Clamp(1600 / Math.Clamp(Size, 80, 160), 9, 24),
			":freetype-color=" + ColorCode(Color), ":freetype-opacity=" + fg,
			":freetype-background-color=" + ColorCode(Background),
			":freetype-background-opacity=" + (Background == "TRANSPARENT" ? 0 : fg)];
	}
}

internal sealed class MediaStyleHook : IDisposable
{
	/// <summary>
	/// Each subscribed event with its compiled handler, kept so Dispose can remove exactly those
	/// delegates from the owner.
	/// </summary>
	private readonly List<(EventInfo Event, Delegate Handler)> hooks = [];
	private object? owner;
	/// <summary>
	/// Volatile so a style replaced on one thread is seen by event handlers on another; Apply reads
	/// it once per call, so all options come from one record.
	/// </summary>
	internal volatile SubtitleAppearance Style = new();
	internal Action<Exception>? OnError;

	/// <summary>
	/// Attaching the current target again does nothing; a new target first detaches every handler
	/// from the previous one.
	/// </summary>
	internal void Attach(object target)
	{
		if (target is null || owner == target) return;
		Dispose();
		owner = target;
		foreach (string name in new[] { "PlayerAttached", "ActiveMediaChanged" })
		{
			var evt = target.GetType().GetEvent(name);
			if (evt?.EventHandlerType is not { } eventType) continue;
			// Builds a delegate of the event's exact handler type that forwards its second
			// argument, boxed to object, to Apply; events missing from the target's type are
			// skipped.
			var parameters = eventType.GetMethod("Invoke")!.GetParameters()
				.Select(p => System.Linq.Expressions.Expression.Parameter(p.ParameterType)).ToArray();
			var call = System.Linq.Expressions.Expression.Call(
				System.Linq.Expressions.Expression.Constant(this), nameof(Apply), null,
				System.Linq.Expressions.Expression.Convert(parameters[1], typeof(object)));
			var handler = System.Linq.Expressions.Expression.Lambda(eventType, call, parameters).Compile();
			evt.AddEventHandler(target, handler); hooks.Add((evt, handler));
		}
	}

	/// <summary>
	/// Adds every option through a reflected AddOption(string). A missing method or a failing call
	/// goes to OnError as its base exception, unwrapping the reflection wrapper, and is dropped if
	/// no callback is set.
	/// </summary>
	public void Apply(object media)
	{
		try
		{
			var add = media.GetType().GetMethod("AddOption", [typeof(string)])
				?? throw new System.MissingMethodException("Media.AddOption");
			foreach (string option in Style.VlcOptions()) add.Invoke(media, [option]);
		}
		catch (Exception ex) { OnError?.Invoke(ex.GetBaseException()); }
	}

	/// <summary>
	/// A second call finds no owner and only clears an empty list.
	/// </summary>
	public void Dispose()
	{
		if (owner is not null) foreach (var (evt, handler) in hooks) evt.RemoveEventHandler(owner, handler);
		owner = null; hooks.Clear();
	}
}

internal sealed class PatternHost : IDisposable
{
	internal const string LiveProofLongName = "ZZZ Live Channel International • Extended Definition • Montréal • برنامه و اخبار بین\u200Cالمللی • Final Edition";
	private readonly string root;
	/// <summary>
	/// Port 0 lets the system pick a free loopback port, read back after Start to build Base.
	/// </summary>
	private readonly TcpListener listener = new(IPAddress.Loopback, 0);
	private readonly CancellationTokenSource stop = new();
	private int liveGets;
	internal readonly ConcurrentQueue<string> EpisodeRequests = new();
	internal readonly TaskCompletionSource DelayedEpisodeReceived = new(TaskCreationOptions.RunContinuationsAsynchronously);
	internal readonly TaskCompletionSource ReleaseDelayedEpisode = new(TaskCreationOptions.RunContinuationsAsynchronously);

	internal int LiveGets => Volatile.Read(ref liveGets);
	internal string Base { get; }

	internal PatternHost(string dir)
	{
		root = dir;
		listener.Start();
		Base = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
		_ = Serve();
	}

	/// <summary>
	/// Runs until cancellation; any accept failure, including the one caused by Dispose, ends the
	/// loop, and each client is handled on its own task.
	/// </summary>
	private async Task Serve()
	{
		while (!stop.IsCancellationRequested)
		{
			try
			{
				var client = await listener.AcceptTcpClientAsync(stop.Token);
				_ = Task.Run(() => Write(client));
			}
			catch { break; }
		}
	}

	private async Task Write(TcpClient client)
	{
		using (client)
		{
			try
			{
				client.ReceiveTimeout = 3500;
				client.SendTimeout = 5000;
				using var net = client.GetStream();
				// The reader leaves the stream open because responses are written to the same
				// stream after the headers are read.
				using var reader = new StreamReader(net, Encoding.ASCII, false, 4096, true);
				string[]? request = reader.ReadLine()?.Split(' ');
				if (request is null || request.Length < 2) return;
				string path = request[1].Split('?')[0];
				string? range = null;
				int headers = 0;
				// Reads headers up to the blank line but processes at most 64; the last Range
				// header wins.
				while (reader.ReadLine() is { Length: > 0 } header && ++headers < 65)
					if (header.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = header.Split(':', 2)[1].Trim();

				if (path == "/series/pattern.mp4")
				{
					EpisodeRequests.Enqueue(request[1]);
					// Holds this one episode request: it signals arrival, then blocks its thread
					// until released or 8 seconds pass, so callers can test a slow response.
					if (request[1] == "/series/pattern.mp4?season=2&episode=2")
					{
						DelayedEpisodeReceived.TrySetResult();
						ReleaseDelayedEpisode.Task.Wait(TimeSpan.FromSeconds(8));
					}
				}

				// Only /catalog.m3u returns this text; the four base entries come first and the
				// catalog adds its extra entries after them.
				string playlist = "#EXTM3U\n#EXTINF:-1 group-title=\"Live TV\",Pattern Live\n" + Base + "/live/pattern.ts\n#EXTINF:-1 group-title=\"Sport\",Pattern Live Two\n" + Base + "/live/second.ts\n#EXTINF:-1 group-title=\"Movies\",Pattern Movie\n" + Base + "/movie/pattern.mp4\n#EXTINF:-1 group-title=\"Series\",Pattern S01E01\n" + Base + "/series/pattern.mp4\n";
				if (path == "/catalog.m3u")
				{
					var extra = new StringBuilder();
					extra.AppendLine($"#EXTINF:-1 group-title=\"Movies\",Shared ID Movie\n{Base}/movie/7.mp4");
					extra.AppendLine($"#EXTINF:-1 group-title=\"Live TV\",{LiveProofLongName}\n{Base}/live/second.ts?variant=long");
					for (int episode = 1; episode <= 3; episode++)
						extra.AppendLine($"#EXTINF:-1 group-title=\"Series\",Pattern S02E{episode:D2}\n{Base}/series/pattern.mp4?season=2&episode={episode}");
					for (int item = 1; item <= 24; item++)
					{
						// Only item 24 carries genre and logo attributes, the logo pointing back
						// at /poster.png.
						string attributes = item == 24 ? " genre=\"Fixture genre\" tvg-logo=\"" + Base + "/poster.png\"" : "";
						extra.AppendLine($"#EXTINF:-1 group-title=\"Movies\"{attributes},Extra movie {item:D2}\n{Base}/movie/pattern.mp4?item={item}");
						extra.AppendLine($"#EXTINF:-1 group-title=\"Series\"{attributes},Extra show {item:D2} S01E01\n{Base}/series/pattern.mp4?item={item}");
					}
					for (int folder = 1; folder <= 30; folder++)
					{
						extra.AppendLine($"#EXTINF:-1 group-title=\"Folder {folder:00}\",Fixture channel {folder:00}\n{Base}/live/second.ts?folder={folder}");
						extra.AppendLine($"#EXTINF:-1 group-title=\"Folder {folder:00}\",Fixture film {folder:00}\n{Base}/movie/pattern.mp4?folder={folder}");
						extra.AppendLine($"#EXTINF:-1 group-title=\"Folder {folder:00}\",Fixture series {folder:00} S01E01\n{Base}/series/pattern.mp4?folder={folder}");
						if (folder <= 15)
							extra.AppendLine($"#EXTINF:-1 group-title=\"Live TV\",Wheel station {folder:00}\n{Base}/live/second.ts?wheel={folder}");
					}
					// Together with the 15 two-digit stations added in the folder loop, this gives
					// 1200 wheel stations in Live TV.
					for (int wheel = 16; wheel <= 1200; wheel++)
						extra.AppendLine($"#EXTINF:-1 group-title=\"Live TV\",Wheel station {wheel:0000}\n{Base}/live/second.ts?wheel={wheel}");
					playlist += extra.ToString();
				}

				byte[] body;
				string type;
				if (path == "/catalog.m3u")
				{
					body = Encoding.UTF8.GetBytes(playlist);
					type = "audio/x-mpegurl";
				}
				else if (path == "/poster.png")
				{
					body = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAFUlEQVR4nGMUs+BjYGBgYGBgYoABAAa8AGBp2DBtAAAAAElFTkSuQmCC");
					type = "image/png";
				}
				else if (path is "/live/pattern.ts" or "/live/second.ts")
				{
					client.NoDelay = true;
					// Live responses have no length and close the connection; HEAD gets only these
					// headers, and only other requests are counted in LiveGets before the pattern
					// is streamed.
					net.Write("HTTP/1.1 200 OK\r\nContent-Type: video/mp2t\r\nConnection: close\r\n\r\n"u8);
					if (request[0] != "HEAD")
					{
						Interlocked.Increment(ref liveGets);
						await LoopbackLivePattern.Write(net, File.ReadAllBytes(Path.Combine(root, "pattern.ts")), stop.Token).ConfigureAwait(false);
					}
					return;
				}
				else if (path is "/movie/pattern.mp4" or "/series/pattern.mp4")
				{
					body = File.ReadAllBytes(Path.Combine(root, "pattern.mp4"));
					type = "video/mp4";
				}
				else
				{
					net.Write("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8);
					return;
				}

				// Without a usable Range header the whole body is sent with 200; an empty body
				// makes end -1, so any range is rejected.
				int start = 0, end = body.Length - 1;
				bool ranged = range?.StartsWith("bytes=") ?? false;
				if (ranged)
				{
					// Only "start-end" and "start-" forms work: a suffix like "bytes=-500" has no
					// start and gets 416.
					string[] bounds = range!.Substring(6).Split('-');
					if (!int.TryParse(bounds[0], out start) || start < 0 || start > end)
					{
						net.Write("HTTP/1.1 416 Range Not Satisfiable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8);
						return;
					}
					// An open or unparsable end keeps the last byte; a 1000-byte body with
					// "bytes=900-5000" serves 900–999 as 100 bytes with Content-Range
					// 900-999/1000.
					if (bounds.Length > 1 && int.TryParse(bounds[1], out int last)) end = Math.Clamp(last, start, end);
				}
				string head = $"HTTP/1.1 {(ranged ? "206 Partial Content" : "200 OK")}\r\nContent-Type: {type}\r\nContent-Length: {end - start + 1}\r\nAccept-Ranges: bytes\r\nConnection: close\r\n"
					+ (ranged ? $"Content-Range: bytes {start}-{end}/{body.Length}\r\n" : "") + "\r\n";
				net.Write(Encoding.ASCII.GetBytes(head));
				if (request[0] != "HEAD") net.Write(body, start, end - start + 1);
			}
			catch (IOException) { }
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
			catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
		}
	}

	public void Dispose()
	{
		// Cancelling ends the accept loop and any live stream watching the token; stopping the
		// listener releases the port.
		stop.Cancel();
		listener.Stop();
	}
}
