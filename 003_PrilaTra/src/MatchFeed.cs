using System.Windows;

namespace PrilaTra;

/// <summary>One competition's matches for the match-day guide.</summary>
internal sealed record MatchFeed(League Competition, IReadOnlyList<Listing> Items);

internal static class MatchLeagueMenu
{
    /// <summary>How a league or day button of the guide shows: highlighted, and whether at all.</summary>
    internal readonly record struct LeagueMenuState(bool Active, Visibility Visibility);
}
