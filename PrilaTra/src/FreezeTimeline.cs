/*
 * Detects displayed-picture stalls in a stream of timestamped playback counter samples and reports
 * likely causes. FreezeTimeline.Add takes samples in time order and keeps a bounded recent window.
 * It opens a SampledFreeze once the displayed counter has not advanced for 2.5 s since the last
 * progress sample, and later samples extend it until display resumes or continuity breaks. Each
 * new stall pins a FreezeCapture that starts from context about 30 s before onset and collects
 * samples until 30 s after detection, a point limit, eviction or interruption.
 * SampledFreeze.Report turns the flags built from counter deltas and resource readings into text
 * lines.
 */
using System.Diagnostics;
namespace PrilaTra;
internal readonly record struct DesktopResources(
	long At,
	double? Cpu,
	long? WorkingSetMb,
	int? MemoryLoad,
	long? FreeMb,
	bool? Pressure)
{
	internal string Describe() =>
		"Process CPU " + Quantity(Cpu, "%", "0.0") +
		" · working set " + Quantity(WorkingSetMb, " MiB") +
		" · system memory load " + Quantity(MemoryLoad, "%") +
		" · physical memory free " + Quantity(FreeMb, " MiB");
	/// <summary>
	/// Uses invariant culture so the decimal separator does not depend on locale, and null becomes
	/// "unavailable"; for example Cpu 12.34 with "0.0" gives "12.3%".
	/// </summary>
	internal static string Quantity<T>(T? value, string unit, string format = "0")
		where T : struct, IFormattable =>
		value is null
			? "unavailable"
			: value.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + unit;
}
internal readonly record struct VideoSample(
	long At,
	long Time,
	long Read,
	int Decoded,
	int Displayed,
	int Corrupt,
	int Discontinuity,
	bool Buffering,
	string Route,
	string RouteId,
	DesktopResources Resources);
internal sealed class FreezeCapture
{
	internal const long BeforeMs = 30_000, AfterMs = 30_000;
	internal const int MaxPoints = 96;
	internal long FreezeAt { get; }
	internal long DetectedAt { get; }
	internal string StopReason { get; private set; } = "collecting";
	internal bool Finished => StopReason != "collecting";
	internal bool Complete => StopReason == "complete";
	/// <summary>
	/// The before-window counts as full only when the oldest kept sample is at or before onset
	/// minus 30 s.
	/// </summary>
	internal bool HasFullPreWindow => samples.Count > 0 && samples[0].At <= FreezeAt - BeforeMs;
	private readonly List<VideoSample> samples = new();
	internal FreezeCapture(long freezeAt, long detectedAt, IEnumerable<VideoSample> context)
	{
		FreezeAt = freezeAt; DetectedAt = detectedAt;
		var points = context.ToArray();
		// Starts at the latest sample at or before onset minus 30 s; for samples every 10 s and
		// onset 45 000, that is the one at 10 000. If none is that old, -1 becomes 0 and all
		// context is kept.
		var first = Array.FindLastIndex(points, x => x.At <= freezeAt - BeforeMs);
		foreach (var x in points.Skip(Math.Max(first, 0))) Append(x);
	}
	internal void Append(VideoSample point)
	{
		// Drops samples that arrive after finishing or that are not strictly later, so timestamps
		// stay strictly increasing.
		if (Finished || samples.Count > 0 && point.At <= samples[^1].At) return;
		// The sample that arrives when 96 are already held is discarded and ends the capture.
		if (samples.Count == MaxPoints) { Finish("point-limit"); return; }
		samples.Add(point);
		// The after-window is measured from detection, not from onset.
		if (point.At >= DetectedAt + AfterMs) Finish("complete");
	}
	/// <summary>
	/// The first stop reason wins, and later calls leave it unchanged.
	/// </summary>
	internal void Finish(string reason) { if (!Finished) StopReason = reason; }
	internal VideoSample[] Snapshot() => samples.ToArray();
	internal IEnumerable<string> Dump()
	{
		yield return $"onsetMs={FreezeAt} detectedMs={DetectedAt} preComplete={HasFullPreWindow} postComplete={Complete} stop={StopReason} samples={samples.Count}";
		foreach (var s in samples) yield return
			$"atMs={s.At} mediaTimeMs={s.Time} readBytes={s.Read} decoded={s.Decoded} displayed={s.Displayed} corrupt={s.Corrupt} discontinuities={s.Discontinuity} buffering={s.Buffering} route={s.Route}";
	}
}
internal sealed class FreezeTimeline
{
	internal const int MaxSamples = 90, MaxCaptures = 3;
	private VideoSample? last, progress;
	private SampledFreeze? ongoing;
	private readonly Queue<FreezeCapture> captures = new();
	private readonly Queue<VideoSample> recent = new();
	private static bool Continuous(VideoSample a, VideoSample b)
	{
		// Accepts a gap of 1 to 5000 ms, the same route id and no cumulative counter going down.
		// Media time, when both values are non-negative, may fall back at most 600 ms and may
		// advance at most the wall gap plus 1800 ms, so a 2000 ms gap allows up to 3800 ms.
		var span = b.At - a.At;
		return span > 0 && span <= 5_000 && a.RouteId == b.RouteId &&
			b.Read >= a.Read && b.Decoded >= a.Decoded && b.Displayed >= a.Displayed &&
			b.Corrupt >= a.Corrupt && b.Discontinuity >= a.Discontinuity &&
			(a.Time < 0 || b.Time < 0 || b.Time >= a.Time - 600 && b.Time - a.Time <= b.At - a.At + 1_800);
	}
	internal VideoSample[] Snapshot() => recent.ToArray();
	internal FreezeCapture[] PinnedCaptures() => captures.ToArray();
	internal SampledFreeze? Latest { get; private set; }
	private static bool RateDeclined(Queue<VideoSample> samples)
	{
		var rows = samples.TakeLast(4).ToArray();
		// Needs four samples and buffering in at least one of the two newest.
		if (rows.Length < 4 || (!rows[2].Buffering && !rows[3].Buffering)) return false;
		var rates = new double[3];
		for (var i = 0; i < 3; i++) rates[i] = (rows[i + 1].Read - (double)rows[i].Read) / (rows[i + 1].At - rows[i].At);
		// Read deltas 3000, 2000 and 1000 bytes per 1000 ms give rates 3 > 2 > 1 > 0, which counts
		// as declining.
		return rates[0] > rates[1] && rates[1] > rates[2] && rates[2] > 0;
	}
	private static void ObserveInterval(SampledFreeze w, VideoSample a, VideoSample b)
	{
		w.Points++; w.Last = b;
		// Intervals ending more than 6 s after stall start only extend Points and Last, so the
		// cause flags describe the onset.
		if (b.At - w.Start.At > 6_000) return;
		w.Delivery |= a.Read > 0 && a.Read == b.Read && b.Buffering;
		w.Demux |= b.Read > w.Start.Read && (b.Corrupt > w.Start.Corrupt || b.Discontinuity > w.Start.Discontinuity);
		// Assigned rather than OR-ed, so it reflects the latest interval within the first 6 s.
		w.Decode = b.Read > w.Start.Read && b.Decoded == w.Start.Decoded;
		w.Output |= b.Decoded > w.Start.Decoded;
		w.ObserveResources(b.Resources, b.At);
	}
	internal void Add(VideoSample s)
	{
		// Out-of-order or repeated timestamps are ignored without changing any state.
		if (last is { } p && s.At <= p.At) return;
		// Non-positive displayed or negative counters reset everything, including any open stall.
		if (s.Displayed <= 0 || s.Decoded < 0 || s.Read < 0) { Interrupt(); return; }
		if (last is { } prior && !Continuous(prior, s)) Interrupt();
		// Existing captures see this sample here. A capture created below gets it through recent
		// instead, and its own ordering check stops a duplicate.
		foreach (var c in captures) c.Append(s);
		var before = last; last = s; recent.Enqueue(s);
		while (recent.Count > MaxSamples || recent.Count > 0 && s.At - recent.Peek().At > 180_000) recent.Dequeue();
		// The first sample after a reset only seeds last.
		if (before is not { } pr) return;
		// A displayed advance ends any open stall and makes this sample the new progress anchor.
		if (s.Displayed > pr.Displayed)
		{
			if (ongoing is { } finished) finished.Recovered = true;
			ongoing = null;
			progress = s;
			return;
		}
		// Without a progress anchor the stall cannot be timed.
		if (progress is not { } since) return;
		if (ongoing is { } w)
		{
			ObserveInterval(w, pr, s);
			if (s.At - since.At <= 6_000) w.Declining |= RateDeclined(recent);
			return;
		}
		// With progress at 10 000, a sample at 12 400 still waits and one at 12 500 opens the
		// stall.
		if (s.At - since.At < 2_500) return;
		w = new SampledFreeze { Start = since, Last = since, Points = 1 };
		w.ObserveResources(since.Resources, since.At);
		// Replays buffered intervals from the anchor onward, so the new stall also covers samples
		// taken before detection.
		var history = recent.ToArray();
		for (var i = 1; i < history.Length; i++)
		{
			if (history[i - 1].At >= since.At) ObserveInterval(w, history[i - 1], history[i]);
			// Checks each four-sample window whose newest sample is at or after the anchor.
			if (i >= 3 && history[i].At >= since.At) w.Declining |= RateDeclined(new Queue<VideoSample>(history.Skip(i - 3).Take(4)));
		}
		w.Capture = new FreezeCapture(since.At, s.At, recent);
		captures.Enqueue(w.Capture);
		while (captures.Count > MaxCaptures) captures.Dequeue().Finish("retention-limit");
		Latest = ongoing = w;
	}
	internal void Interrupt()
	{
		foreach (var c in captures) c.Finish("interrupted");
		// Captures stay pinned after an interrupt, and only the live detection state is cleared.
		last = progress = null; recent.Clear(); ongoing = null;
	}
}
internal sealed class SampledFreeze
{
	internal required VideoSample Start, Last;
	internal bool Delivery, Declining, Demux, Decode, Output, Cpu, Memory, Recovered;
	internal FreezeCapture? Capture;
	internal int Points;
	internal DesktopResources? CpuReading;
	internal DesktopResources? MemoryReading;
	internal void ObserveResources(DesktopResources r, long at)
	{
		// Readings taken before the stall start or after the current sample are ignored.
		if (r.At < Start.At || r.At > at) return;
		Cpu |= r.Cpu >= 85;
		Memory |= r.Pressure is true;
		// The first reading is kept even when its Cpu is null, and a null stored value compares as
		// -1.
		if (CpuReading is null || r.Cpu is { } c && c > (CpuReading.Value.Cpu ?? -1)) CpuReading = r;
		// A reading with pressure beats one without. With equal pressure, the higher memory load
		// wins, and readings with no load are skipped.
		if (r.MemoryLoad is not null && (MemoryReading is null ||
			r.Pressure is true && MemoryReading.Value.Pressure is not true ||
			r.Pressure == MemoryReading.Value.Pressure && r.MemoryLoad > MemoryReading.Value.MemoryLoad))
			MemoryReading = r;
	}
	internal long Duration => Last.At - Start.At;
	internal IEnumerable<string> Report()
	{
		// Duration spans all points, including those more than 6 s after onset.
		var s = Duration / 1000.0;
		var seconds = s.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
		yield return $"Displayed-picture stall measured for at least {seconds} s · {Points} VLC readings · {Start.Route} · " +
			(Recovered ? "display later resumed" : "recovery unobserved");
		yield return $"During sampled stall: input bytes +{(Last.Read - Start.Read)}, decoded +{(Last.Decoded - Start.Decoded)}, displayed +{(Last.Displayed - Start.Displayed)}, demux corrupt +{(Last.Corrupt - Start.Corrupt)}, discontinuities +{(Last.Discontinuity - Start.Discontinuity)}.";
		if (Capture is { } c)
			yield return $"Pinned evidence: before-window {(c.HasFullPreWindow ? "complete" : "partial")}, after-window {(c.Complete ? "complete" : c.StopReason)} · {c.Snapshot().Length} samples; no cross-session counters combined.";
		if (Delivery) yield return "Delivery path (moderate evidence): observed buffering coincided with stalled input bytes and displayed frames. The affected network segment is unknown.";
		else if (Declining) yield return "Delivery path (moderate evidence): input rate fell over three contiguous intervals during buffering. The source bitrate requirement is unknown.";
		if (Demux) yield return "Stream or transport (moderate evidence): input continued while the demuxer reported corruption or discontinuities.";
		if (Decode) yield return "Decoder or stream (low evidence): input continued while the decoded-video counter stood still.";
		if (Output) yield return "Video output (low evidence): decoded frames advanced while the displayed-picture counter stood still.";
		if (Cpu || Memory) yield return "Resource contention (low evidence): " +
			(Cpu && Memory ? "high normalized process CPU and system memory pressure" : Cpu ? "high normalized process CPU" : "system memory pressure") +
			" coincided with the stall.";
		if (CpuReading is { } resources) yield return "Desktop reading during stall onset (4 s sampler): " + resources.Describe() + ".";
		// Skipped when the same reading already appeared as the CPU line.
		if (MemoryReading is { } memoryResources && memoryResources.At != CpuReading?.At)
			yield return "Highest observed memory pressure during stall onset: " + memoryResources.Describe() + ".";
		if (!Delivery && !Declining && !Demux && !Decode && !Output && !Cpu && !Memory)
			yield return "Cause unknown. These counters cannot distinguish still content, incomplete driver statistics or other causes.";
	}
}
