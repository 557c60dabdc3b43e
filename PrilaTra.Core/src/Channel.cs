namespace PrilaTra.Core;

public enum MediaKind { Live, Movie, Series, Episode, Vod }

public enum CatchupMode { None, StandardCatchup, XtreamTimeshift }

/// <summary>
/// One playable row of a playlist: a live channel, a movie or a series episode. Numbers use 0 for
/// "unknown".
/// </summary>
public sealed class Channel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Group { get; set; } = "";
    public string Logo { get; set; } = "";
    public string EpgId { get; set; } = "";
    public string RawInfo { get; set; } = "";
    public string SeriesId { get; set; } = "";
    public string Genre { get; set; } = "";
    public string Description { get; set; } = "";
    public int SeasonNumber { get; set; }
    public int EpisodeNumber { get; set; }
    public int Year { get; set; }
    public int ArchiveDays { get; set; }
    public MediaKind MediaKind { get; set; }
    public CatchupMode CatchupMode { get; set; }
    public string ArchiveStreamId { get; set; } = "";
    public DateTimeOffset? AddedAt { get; set; }
}
