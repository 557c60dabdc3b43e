using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using PrilaTra.Core;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The latest bookmark save scheduled by the resume prompt. A newer schedule replaces it, so a
    /// save that runs late and finds another generation writes nothing.
    /// </summary>
    object? pendingSaveGeneration;

    /// <summary>
    /// The viewing history of one playlist: the per-account library of the profile, or the selected
    /// library when the id is the selected account.
    /// </summary>
    object? HistoryLibrary(string account) => NativeHistory.Library(State, account);

    /// <summary>
    /// Writes the offered bookmark back once the tune that follows the prompt has started. The
    /// transition clears it so the opening player cannot read it; until the new session records
    /// its own progress, the title keeps the position it had.
    /// </summary>
    void SchedulePendingSave(string account, Tile tile, long position, ProtectedRecent stamp)
    {
        var generation = pendingSaveGeneration = new object();
        window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            if (!ReferenceEquals(pendingSaveGeneration, generation)) return;
            pendingSaveGeneration = null;
            if (HistoryLibrary(account) is AccountLibrary library)
            {
                var item = (Channel)tile.Item;
                // The transition zeroed only the position, so the stored length is still there.
                library.ViewingProgress.TryGetValue(ItemIdentity.For(item), out var mark);
                ViewingHistory.RecordPosition(library, item, position, mark?.DurationMs ?? stamp?.DurationMs ?? 0, DateTime.UtcNow);
                SaveNative();
            }
            if (stamp != null && ReadProtected(account) is var rows && (rows.Count > 0 || !ProtectedUnread(account)))
                WriteProtected(account, ProtectedRecent.Merge(rows, stamp with { PositionMs = position, PlayedAtUtc = DateTime.UtcNow }));
        }));
    }

    /// <summary>
    /// The same handoff a direct start makes: the playing title's progress is saved first, then the
    /// change is applied, and the window's next automatic save is skipped so the old position is
    /// not written back over it.
    /// </summary>
    void PersistTransition(Action change)
    {
        Call(window, "SavePlaybackProgress", true);
        change();
        window.GetType().GetField("_skipNextProgressSave", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(window, true);
    }

    /// <summary>
    /// The prompt kept home on screen while the title opened; once it plays, the player is shown
    /// as for any other start.
    /// </summary>
    void ReleasePlaybackPresentation(string reason)
    {
        Hook.Log("PLAYER_PRESENT " + reason);
        ClaimSeriesRequest(activeTune);
        RevealPlayer();
    }

    /// <summary>
    /// The fullscreen transport lives in its own popup window, so a prompt that closes over home
    /// closes it too, and the cursor the player may have hidden comes back.
    /// </summary>
    static void DismissPlayerChrome(Window window)
    {
        if (window.FindName("FullScreenControlsPopup") is Popup transport) transport.IsOpen = false;
        Call(window, "SetCursorHidden", false);
    }

    /// <summary>
    /// A flag read by reflection, written to the log as true or false; a missing value is false.
    /// </summary>
    static string Bool(object? value) => value is true ? "true" : "false";

    /// <summary>
    /// Prompt cards are laid out left to right; a button whose label reads right to left keeps
    /// its own direction.
    /// </summary>
    static class RtlButton
    {
        internal static void Apply(Button button) => button.FlowDirection = NameDirection(button.Content as string ?? "");
    }
}
