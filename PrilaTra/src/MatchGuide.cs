namespace PrilaTra;

/// <summary>A competition covered by the match guide.</summary>
internal sealed record League(string Code, string Name, string Country);

internal static class MatchGuide
{
    /// <summary>Monday (local time) of the ISO week containing <paramref name="now"/>.</summary>
    internal static DateTime Monday(DateTime now) =>
        now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));

    /// <summary>One competition's listings for one day, kickoff order ("HH:mm" strings sort correctly).</summary>
    internal static IEnumerable<Listing> Select(IEnumerable<Listing> rows, string code, DateTime day) =>
        rows.Where(r => r.Competition == code && r.DateKey == day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
            .OrderBy(r => r.Kickoff);

    /// <summary>
    /// Code is the key matched against Listing.Competition in Select.
    /// </summary>
    internal static readonly League[] Leagues =
    [
        new("CL", "UEFA Champions League", "Europe"),
        new("EC", "European Championship", "Europe"),
        new("PL", "Premier League", "England"),
        new("ELC", "Championship", "England"),
        new("PD", "Primera División", "Spain"),
        new("BL1", "Bundesliga", "Germany"),
        new("SA", "Serie A", "Italy"),
        new("FL1", "Ligue 1", "France"),
        new("DED", "Eredivisie", "Netherlands"),
        new("PPL", "Primeira Liga", "Portugal"),
        new("BSA", "Campeonato Brasileiro Série A", "Brazil"),
        new("WC", "FIFA World Cup", "International"),
    ];
}
