namespace PrilaTra;

using System.Windows;
using System.Windows.Controls;

/// <summary>A section's index offered to search, with its optional group.</summary>
internal sealed record SearchSlice(string Section, Index Index, string Group = "");
/// <summary>A stream or resolved episode carrying its originating section.</summary>
internal sealed record SearchHit(string Section, Tile Tile, Index Source, Tile? Episode = null) {
	/// <summary>
	/// A resolved episode is titled by its own name, otherwise a series tile by its show.
	/// </summary>
	internal string Title => Episode?.Name ?? (Tile.SeriesKey != "" ? Tile.Show : Tile.Name);
}
