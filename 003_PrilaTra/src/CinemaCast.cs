// A title on the box-office wall is the same chart row the hero and FeedStore carry, so the
// wall's name for it is only another name for Listing.
global using CinemaWallMovie = PrilaTra.Listing;

namespace PrilaTra;

/// <summary>One step of the trail followed from title to person to title.</summary>
internal sealed record Credit(string Kind, string Id, string Name, string Character);
