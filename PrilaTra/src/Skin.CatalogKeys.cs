using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace PrilaTra;

/// <summary>
/// Keys and focus on a catalog page: the folder guide's key hand-off, sideways moves into the
/// wall, the home ribbon the page links back to, and what a side entry prefetches.
/// </summary>
internal sealed partial class Skin
{
    // The folder guide's key state: the key handed to the guide and not yet taken, the direction
    // the guide was opened in, the key that began the current pair, and whether the guide shows.
    string? accepted, activated, pairIdentity;
    bool guideShowing;
    // The pitch of one folder row on the guide.
    const double GuideLine = 32;

    /// <summary>The home ribbon; it shows once the page has given the deck back to home.</summary>
    UIElement link => home.Body;

    /// <summary>A fresh key goes to the guide and may start a pair; a stale one drops what was pending.</summary>
    bool Handoff(string key, bool stale)
    {
        if (stale)
        {
            accepted = pairIdentity = null;
            return false;
        }
        accepted = key;
        pairIdentity ??= key;
        return true;
    }

    /// <summary>Takes the key the guide holds; false when none is pending.</summary>
    bool Accept(string reason)
    {
        if (accepted is null) return false;
        Log($@"{{""event"":""guide_key_accepted"",""key"":""{accepted}"",""reason"":""{reason}""}}");
        accepted = null;
        return true;
    }

    /// <summary>A showing guide swallows the key and closes; otherwise the key is handled only as asked.</summary>
    bool TakeKey(string reason, bool handled = false)
    {
        if (!guideShowing) return handled;
        guideShowing = false;
        activated = null;
        Log($@"{{""event"":""guide_key_taken"",""reason"":""{reason}""}}");
        return true;
    }

    /// <summary>With nothing accepted the guide loses its open direction, and the list its active colour.</summary>
    void RearmColor(bool idle)
    {
        if (idle) activated = null;
    }

    /// <summary>A move into the wall, or Back, ends the burst of guide keys: nothing pending, no pair.</summary>
    void ResetCatalogUpBurst(UpBurstCauses cause)
    {
        accepted = activated = pairIdentity = null;
        guideShowing = false;
        Log($@"{{""event"":""catalog_up_burst_reset"",""cause"":""{cause}""}}");
    }

    /// <summary>The wall's move out of its page strip is done, and the guide burst it began with it.</summary>
    void FinishWallUp(string gesture, bool promoted)
    {
        ResetCatalogUpBurst(UpBurstCauses.WallPill);
        Log($@"{{""event"":""wall_up_finished"",""gesture"":""{gesture}"",""promoted"":{Json(promoted)}}}");
    }

    (int Index, double Delta) GuidePointer(Point pointer) => CatalogGuide.Pointer(pointer.Y, GuideLine);

    /// <summary>
    /// Where a sideways move lands on the wall: the card holding focus when focus is already there,
    /// otherwise the card nearest the element the move comes from, or the first card.
    /// </summary>
    static UIElement? ClosestInFolderColumn(UniformGrid cards, UIElement? from)
    {
        var all = cards.Children.OfType<UIElement>().Where(card => card.IsVisible && card.Focusable).ToList();
        if (all.FirstOrDefault(card => card.IsKeyboardFocusWithin) is { } focused) return focused;
        if (from is null || !from.IsVisible || PresentationSource.FromVisual(from) is null) return all.FirstOrDefault();
        Point Centre(UIElement e) => e.TranslatePoint(new Point(e.RenderSize.Width / 2, e.RenderSize.Height / 2), cards);
        var origin = Centre(from);
        return all.OrderBy(card => (Centre(card) - origin).LengthSquared).FirstOrDefault();
    }

    /// <summary>A page leaving the screen gives up keyboard focus, so no key reaches its hidden commands.</summary>
    static void HardenCommandChrome(Panel page)
    {
        if (page.IsKeyboardFocusWithin) Keyboard.ClearFocus();
    }

    /// <summary>The folder a pick names; All folders, or no selection, names none.</summary>
    static string? FolderPick(string? key, string source)
    {
        if (string.IsNullOrEmpty(key)) return null;
        Log($@"{{""event"":""folder_pick"",""source"":""{source}""}}");
        return key;
    }

    /// <summary>A prefetch stage: its lane, and the playlist and page it belongs to.</summary>
    private sealed record CatalogStage(string Lane, string Account, CancellationToken Page);

    CatalogStage TakeCatalogPlaybackStage(string lane) => new(lane, Selected, pageRequest?.Token ?? CancellationToken.None);

    /// <summary>
    /// After a side entry into a wall or channel list, the provider's saved lists the opened title
    /// reads are loaded into memory; the deferred lane first waits, up to a minute, for an idle machine.
    /// </summary>
    async void PrefetchChapterComponents(CatalogStage stage, bool whenIdle)
    {
        if (whenIdle && stage.Lane == "deferred") await WaitForAdaptiveIdle(stage.Account, CatalogPass.VodLeaves, 60);
        if (!stage.Page.IsCancellationRequested) SectionDirectory.Warm(stage.Account, stage.Page);
    }

    /// <summary>A queued repaint of the page; a folder pick that goes ahead cancels it.</summary>
    private sealed class Repaint(DispatcherOperation operation)
    {
        internal bool IsCompleted => operation.Status is DispatcherOperationStatus.Completed or DispatcherOperationStatus.Aborted;
        internal void Cancel() => operation.Abort();
    }
}
