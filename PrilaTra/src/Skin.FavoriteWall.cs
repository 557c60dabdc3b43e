using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Where keyboard focus sits: Area names the nearest named element around the focused one
    /// (the footer, the header, a named strip of a page).
    /// </summary>
    private record FocusArea(string Area);

    /// <summary>Focus is inside the page shown on the home deck.</summary>
    private sealed record HomeContentFocus() : FocusArea("Deck");

    /// <summary>Null while no element of the window holds keyboard focus.</summary>
    private FocusArea? focus
    {
        get
        {
            if (Keyboard.FocusedElement is not Visual at) return null;
            if (home.Deck.IsAncestorOf(at)) return new HomeContentFocus();
            for (DependencyObject? d = at; d != null; d = VisualTreeHelper.GetParent(d))
                if (d is FrameworkElement { Name.Length: > 0 } named) return new FocusArea(named.Name);
            return new FocusArea("");
        }
    }

    /// <summary>The page shown on the home deck, or the deck itself while it is empty.</summary>
    private UIElement HomeContent() => home.Deck.Children.Count > 0 ? home.Deck.Children[0] : home.Deck;

    /// <summary>
    /// Focuses the element itself, or, when it takes no focus (a panel), the first element inside
    /// it that does.
    /// </summary>
    internal static bool Focus(UIElement element) =>
        element.Focus() || element.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));

    /// <summary>The folder a wall shows becomes its kind's cursor, so the folder list comes back to it.</summary>
    private void Remember(Place page)
    {
        if (FavoriteShelf.Parse(page.Tab, out var kind, out var slot)) favoriteFolderCursor[kind] = slot;
    }

    /// <summary>
    /// While the protected route carries playback, only the playlists its gateway serves can open
    /// their titles; a saved title of any other playlist stays listed with a note. Direct playback
    /// reaches every playlist.
    /// </summary>
    private static bool FavoriteUnreachable(string owner, string kind, object item, string group) =>
        RelayHost.Gateway is { } gate && gate.PlaybackBlock(owner, gate.Origin + "/") == "account-unavailable";

    /// <summary>
    /// The old folder a hub tab names: a folder token whose slot an old folder of the selected
    /// playlist claimed when its favourites were imported. kind is the tab's kind (a bare kind
    /// passes through) and index its slot, 0 for a bare kind; null when no old folder stands
    /// behind the tab.
    /// </summary>
    private string? LegacySlot(string tab, out string kind, out int index)
    {
        if (FavoriteShelf.Parse(tab, out kind, out index)) return Shelf(Selected).LegacyId(kind, index);
        kind = tab;
        return null;
    }

    /// <summary>A grant key carries a hash of the old folder id, never the id itself.</summary>
    private static string LegacyCode(string legacyId) => FavoriteShelf.Hash(legacyId);
}
