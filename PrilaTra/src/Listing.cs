namespace PrilaTra;

/// <summary>
/// A browsable item: a title card, optionally carrying match fields (competition, teams,
/// kickoff, status, score and crest).
/// </summary>
internal sealed record Listing(
    string Title, string Meta, string Detail, string Art,
    string DateKey = "", string Backdrop = "", string MediaType = "", int TitleId = 0,
    string Competition = "", string Country = "", string HomeTeam = "", string AwayTeam = "",
    string Kickoff = "", string Status = "", string Score = "", string Crest = "");
