namespace PrilaTra;

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>Category faceting, search, and sorting operations that depend only on rows and metadata.</summary>
internal static class CatalogQuery {
	internal const int PosterColumns = 6;
	internal const int PosterRows = 2;
	internal const int PageSize = 12;
	/// <summary>Number of pages needed for the given item count; never fewer than one.</summary>
	internal static int Pages(int count, int size = PageSize) => Math.Max(1, 1 + (Math.Max(1, count) - 1) / size);
	/// <summary>Wraps a page index into the range of available pages.</summary>
	internal static int Wrap(int n, int pages) => (n % pages + pages) % pages;
	/// <summary>Positions used by the poster-width carousel around the current page.</summary>
	internal static int[] Strip(int at, int pages)
		=> pages <= 4 ? Enumerable.Range(0, pages).ToArray() : new[] { -2, -1, 0, 1 }.Select(o => Wrap(at + o, pages)).ToArray();
	/// <summary>
	/// The window of results a page shows: its page, its extra half page (the wall moves a row of
	/// six at a time) and the first index. A page past the end, left when the results shrank,
	/// becomes the last page and a row past the end is dropped; an item to bring back into view
	/// (its index, -1 for none) outside the window moves the window to that item's page.
	/// </summary>
	internal static (int Page, int HalfRow, int Start) Window(int count, int page, int halfRow, int focus, int size = PageSize) {
		page = Math.Clamp(page, 0, Pages(count, size) - 1);
		int start = page * size + halfRow * (size / 2);
		if (focus >= 0 && (focus < start || focus >= start + size)) return (focus / size, 0, focus / size * size);
		return start >= count && halfRow != 0 ? (page, 0, page * size) : (page, halfRow, start);
	}
	/// <summary>How many categories fit across the given stage width.</summary>
	internal static int ListColumns(double width) => width < 585 ? 4 : 6;
	/// <summary>Genre, year, and rating facts of one stream.</summary>
	internal sealed record Attributes(string[] Genres, int Year, double? Rating);

	private static readonly Regex rawGenre = new("(?<![\\w-])(?:tvg-genre|genre)\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static readonly Regex rawYear = new("(?<![\\w-])(?:tvg-year|year)\\s*=\\s*[\"']?(\\d{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	// Expiry is stored with the facts, so eviction needs no reference back to the tile.
	private sealed record TimedDetail(Attributes Data, long Until);
	private static readonly ConditionalWeakTable<Tile, TimedDetail> details = new();
	/// <summary>Discard facts once feeding a collection has completed or been abandoned.</summary>
	internal static void ClearDetail(Tile t) => details.Remove(t);
	/// <summary>Remember facts found outside the durable catalogue until this moment.</summary>
	internal static void SetDetail(Tile t, Attributes facts, long until) => details.AddOrUpdate(t!, new TimedDetail(facts!, until));
	/// <summary>Return facts only until their deadline, without retaining the items in a global store.</summary>
	internal static Attributes? Detail(Tile t) {
		// Expired facts read as absent even while the tile lives; the weak table drops them once
		// the tile is collected.
		return details.TryGetValue(t, out var entry) && entry.Until > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? entry.Data : null;
	}
	/// <summary>Combine source facts with transient same-card details.</summary>
	internal static Attributes Metadata(Tile t) {
		var source = SourceMetadata(t);
		var detail = Detail(t);
		// Source facts win per field; transient details only fill an empty genre list, a zero year
		// or a missing rating.
		return detail == null ? source : new Attributes(source.Genres.Length == 0 ? detail.Genres : source.Genres, source.Year == 0 ? detail.Year : source.Year, source.Rating ?? detail.Rating);
	}
	/// <summary>Split source text without treating a literal genre of N/A as facet data.</summary>
	internal static string[] Genres(string? raw) => !string.IsNullOrWhiteSpace(raw) && !raw.Trim().Equals("N/A", StringComparison.OrdinalIgnoreCase)
		? raw.Split(new[] { ',', '|', '/', ';', '،', '؛', '•', '、', '\n', '\r' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
		: Array.Empty<string>();
	/// <summary>Read and normalise the metadata already stored on the loaded section entry.</summary>
	internal static Attributes SourceMetadata(Tile t) {
		var item = t.Item;
		var raw = Index.Get(item, "RawInfo")?.ToString() ?? "";
		var genre = Index.Get(item, "Genre")?.ToString()?.Trim() ?? "";
		// Raw text is consulted only when the stored genre is empty or whitespace.
		if (genre.Length == 0) genre = rawGenre.Match(raw).Groups[1].Value;
		var year = Index.Get(item, "Year") as int?;
		// A stored year that is not an int falls back to the four-digit year parsed from raw text.
		if (!year.HasValue && int.TryParse(rawYear.Match(raw).Groups[1].Value, out var parsed)) year = parsed;
		// Years outside 1888 to 2200 count as unknown and are stored as zero, the same as a
		// missing year.
		return new Attributes(Genres(genre), year is >= 1888 and <= 2200 ? year.Value : 0, DisplaySorter.Rating(raw));
	}
	/// <summary>Collect distinct source genres plus years and distinguish absent ratings from rated items.</summary>
	internal static CatalogFacets Facets(IEnumerable<Tile> rows, CancellationToken ct) {
		var genres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var years = new HashSet<int>();
		var hasRating = false;
		var unclassified = 0;
		var unrated = 0;
		foreach (var t in rows) {
			ct.ThrowIfCancellationRequested();
			var facts = Metadata(t);
			foreach (var x in facts.Genres) genres.Add(x);
			if (facts.Year != 0) years.Add(facts.Year);
			if (facts.Genres.Length == 0) unclassified++;
			if (facts.Rating.HasValue) hasRating = true; else unrated++;
		}
		// Genres sort in the current culture and years newest first.
		return new CatalogFacets(genres.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray(), years.OrderDescending().ToArray(), hasRating, unclassified, unrated);
	}
	/// <summary>Filter, order, and cancellation as a pure operation; UI containers feed it immutable rows.</summary>
	internal static List<Tile> Apply(IReadOnlyList<Tile> folder, string text, CatalogRule rule, string defaultOrder, string? kind, bool episodes, CancellationToken ct) {
		// Selected genres are joined with the unit separator; any one of them matching the item's
		// genres passes.
		var anyGenre = rule.Genre.Split('\u001f', StringSplitOptions.RemoveEmptyEntries);
		var rows = new List<Tile>();
		foreach (var t in folder) {
			ct.ThrowIfCancellationRequested();
			if (text != "" && !t.Name.Contains(text, StringComparison.OrdinalIgnoreCase) && !t.Show.Contains(text, StringComparison.OrdinalIgnoreCase)) continue;
			if (rule.Logo && string.IsNullOrWhiteSpace(t.Logo) && string.IsNullOrWhiteSpace(Index.Get(t.Item, "Logo")?.ToString())) continue;
			if (rule.Catchup && M3uArchive.For(t.Item) == null && Index.Get(t.Item, "CatchupMode")?.ToString() is null or "" or "None") continue;
			// Metadata is read only when a fact filter is active, keeping text-only searches
			// cheap.
			if (rule.Genre != "" || rule.Year != 0 || rule.Threshold > 0) {
				var facts = Metadata(t);
				if (anyGenre.Length > 0 && !facts.Genres.Any(g => anyGenre.Contains(g, StringComparer.OrdinalIgnoreCase))) continue;
				if (rule.Year != 0 && facts.Year != rule.Year) continue;
				// A missing rating compares as false here, so unrated items never pass a positive
				// threshold.
				if (rule.Threshold > 0 && !(facts.Rating >= rule.Threshold)) continue;
			}
			rows.Add(t);
		}
		return rule.Sort switch {
			"A–Z" => rows.OrderBy(t => t.SeriesKey != "" ? t.Show : t.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
			"Z–A" => rows.OrderByDescending(t => t.SeriesKey != "" ? t.Show : t.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
			var sort => DisplaySorter.Arrange(rows, sort == "Default" ? defaultOrder : sort, ct, kind, episodes)
		};
	}
}

/// <summary>Wheel scrolling applies logical target offsets.</summary>
public sealed class CatalogScrollViewer : ScrollViewer {
	/// <summary>Consulted when the wheel cannot scroll further; true marks the event handled.</summary>
	internal Func<int, bool>? AtEdge;
	private double? pendingWheel;
	private double pendingOrigin;
	private System.Windows.Threading.DispatcherOperation? settle;
	/// <summary>The grid keeps the wheel over its scrollbar for its own paging hit-test.</summary>
	public bool WheelOverScrollbar { get; set; }
	internal static bool Accepts(System.Windows.Input.MouseWheelEventArgs e, DependencyObject lane) {
		// Modified wheels such as zoom and zero deltas are left to other handlers.
		if (e.Delta == 0 || Keyboard.Modifiers != ModifierKeys.None) return false;
		// Text, inputs, and nested viewers retain their native behaviour. The
		// original source is the visual under the pointer: the routed sender may
		// be an ancestor by the time the preview tunnel reaches the grid.
		for (var origin = e.OriginalSource as DependencyObject; origin != null && origin != lane;
			 origin = origin is Visual ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin)) {
			// A scrollbar keeps the wheel unless the lane asks to handle the wheel over its own
			// scrollbar.
			if (origin is ScrollViewer or TextBoxBase or PasswordBox or ComboBox or Slider ||
				origin is ScrollBar && lane is not CatalogScrollViewer { WheelOverScrollbar: true })
			 return false;
		}
		return true;
	}
	/// <summary>A held wheel composes its intended per-event steps across one layout turn.</summary>
	protected override void OnPreviewMouseWheel(System.Windows.Input.MouseWheelEventArgs e) {
		if (e.Handled || !Accepts(e, this)) return;
		var current = VerticalOffset;
		// An offset that moved away from where the last step began means something else scrolled,
		// so the composed target is dropped and the step starts from the live offset.
		if (pendingWheel.HasValue && Math.Abs(current - pendingOrigin) > .01) pendingWheel = null;
		var basis = pendingWheel ?? current;
		var lines = SystemParameters.WheelScrollLines;
		// Zero lines means the wheel is configured not to scroll, so the event is left unhandled.
		if (lines == 0) return;
		// A negative WheelScrollLines means page scrolling, so one notch moves a viewport height,
		// at least one unit.
		var stepValue = lines < 0 ? Math.Max(1d, ViewportHeight) : Math.Max(1, lines) * 32d;
		// Delta is in 120-unit notches, so with three wheel lines one notch moves 96 pixels,
		// clamped to the scrollable range.
		var target = Math.Clamp(basis - (e.Delta / 120d) * stepValue, 0, ScrollableHeight);
		if (Math.Abs(target - basis) > .01) {
			pendingOrigin = current;
			pendingWheel = target;
			ScrollToVerticalOffset(target);
			e.Handled = true;
			// Only one settle callback is queued per layout turn; at Loaded priority it runs after
			// layout, ending the composition so the next gesture starts from the real offset.
			if (settle == null) settle = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() => {
				pendingWheel = null;
				settle = null;
			}));
		} else if (AtEdge?.Invoke(e.Delta) == true) e.Handled = true;
	}
	// Preview tunneling and bubbling both pass through ScrollViewer.OnMouseWheel,
	// which forwards an unscrolled event instance upward. Normal panning therefore
	// owns the whole gesture; the preview path above supplies compatibility.
	protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e) { }
}
