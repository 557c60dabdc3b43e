/*
 * Runs one catalog maintenance pass. It first refreshes device providers and relay discovery under
 * the "control" clock. Then it syncs each account whose coverage clock says Full or Light work is
 * due, and saves success, failure or restriction back to each clock. The pass can be automatic or
 * forced by a manual request, and a manual request that arrives during an automatic pass restarts
 * the loop in forced mode. Running work is published in the shared fields backgroundCatalogWork,
 * currentCatalogWork, automaticSection and syncAccount, and cleared when that step ends. A manual
 * pass finishes with a footer summary counting updated, restricted and unconfirmed playlists.
 */
using LibVLCSharp.Shared;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Wpf = System.Windows;
using Media = System.Windows.Media;
using Input = System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
namespace PrilaTra;

internal sealed partial class Skin
{
    private async System.Threading.Tasks.Task Maintain()
    {
        // The maintenanceRunning flag keeps passes from overlapping; an automatic pass also needs
        // CanRunAutomatic.
        if (maintenanceRunning || maintenanceLife.IsCancellationRequested || window.Dispatcher.HasShutdownStarted || !manualRequested && !CanRunAutomatic()) return;
        maintenanceRunning = true;
        var notes = new HashSet<string>();
        // These counters are not reset when the loop restarts, so the summary covers every
        // iteration of the pass.
        int restricted = 0, unconfirmed = 0, updated = 0;
        var cancellation = maintenanceLife.Token;
        try
        {
            // The request is consumed here, so a later request can be told apart at the checks
            // below.
            bool force = manualRequested; manualRequested = false;
            // Makes the control step run at most once per pass, unless traffic cancellation undoes
            // it so a restart retries.
            bool controlCommitted = false;
            while (true)
            {
                force |= manualRequested; manualRequested = false;
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (!controlCommitted && (force || Clock("control").Next(now, false) == CatalogWork.Full))
                {
                    controlCommitted = true;
                    var background = CancellationTokenSource.CreateLinkedTokenSource(cancellation, RelayHost.TrafficLifetime);
                    try
                    {
                        // Only automatic work is published as background work; forced work is not.
                        if (!force) backgroundCatalogWork = background;
                        try
                        {
                            var changed = await SyncDeviceProviders(background.Token);
                            background.Token.ThrowIfCancellationRequested();
                            var coordinator = RelayHost.Core;
                            // With no coordinator, discovery counts as done; while catalog
                            // playback is busy it is skipped and counts as not done.
                            bool discovered = coordinator == null || !CatalogPlaybackBusy() && await coordinator.RefreshDiscoveryIfIdle(background.Token, () => Volatile.Read(ref activeTune) != null);
                            background.Token.ThrowIfCancellationRequested();
                            if (!changed) unconfirmed++;
                            // The control clock records success only when providers changed and
                            // discovery ran; otherwise it is logged as a failed Full run.
                            SaveClock("control", changed && discovered ? Clock("control").Succeeded(CatalogWork.Full, now, false) : Clock("control").Failed(CatalogWork.Full, now));
                        }
                        catch (OperationCanceledException) when (background.IsCancellationRequested) { cancellation.ThrowIfCancellationRequested(); controlCommitted = false; }
                        catch (Exception error) when (!cancellation.IsCancellationRequested)
                        {
                            SaveClock("control", Clock("control").Failed(CatalogWork.Full, now));
                            unconfirmed++;
                            Hook.Log("CATALOG_CONTROL_FAILED " + error.GetBaseException().GetType().Name);
                        }
                        finally { backgroundCatalogWork = null; }
                    }
                    finally { background.Dispose(); }
                }
                var ids = SyncIds();
                long bootstrapWindow = ShareBootstrapWindow(ids, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                foreach (var id in ids)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Stops an automatic sweep when automatic running is no longer allowed, or
                    // when a manual request arrives so the loop can restart forced.
                    if (!force && !CanRunAutomatic()) break;
                    if (manualRequested && !force) break;
                    var key = SyncIdentity(id);
                    var coverage = Clock(key);
                    now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    bool badCatalog = StalkerPortal.IsMarker(Txt(Prop(Account(id), "Settings"), "M3uUrl"));
                    // A restricted account confirmed active and not blocking selection may be
                    // pushed to Full work early.
                    bool restrictedConfirmed = coverage.Restricted && home.KnownStatus(StatusRoute(id)) is { State: "Active" } account && !account.BlocksSelection(DateTimeOffset.UtcNow);
                    // That early push waits at least 300000 ms (five minutes) after the last
                    // failed Full run.
                    var work = coverage.Next(now, force || restrictedConfirmed && (coverage.FullFailure <= 0 || now - coverage.FullFailure >= 300000));
                    var pressureFull = badCatalog && work == CatalogWork.Light;
                    // Accounts with a marker catalog URL skip Light work, and keys already fully
                    // synced in this pass are not repeated after a restart.
                    if ((!pressureFull && work != CatalogWork.None) && !notes.Contains(key))
                    {
                        var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellation, RelayHost.TrafficLifetime);
                        try
                        {
                            var token = operation.Token;
                            syncAccount = id; currentCatalogWork = operation;
                            var timer = new Wpf.Threading.DispatcherTimer(Wpf.Threading.DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
                            // Every second while the sync runs, the section directory for this
                            // account is warmed with a linked source that is disposed after each
                            // tick.
                            timer.Tick += (_, _) =>
                            {
                                using var source = Program.DiagnosticSource(CancellationTokenSource.CreateLinkedTokenSource(token, default), 20000);
                                if (!source.IsCancellationRequested) SectionDirectory.Warm(id, source.Token);
                            };
                            bool downloadAttempt = !badCatalog && Txt(Prop(Account(id), "Settings"), "M3uUrl") != "";
                            if (!force) backgroundCatalogWork = operation;
                            // automaticSection is set only for automatic work on accounts without
                            // a download URL.
                            if (!force && !downloadAttempt) automaticSection = operation;
                            timer.Start();
                            // The "Preparing playlist" note shows only for a never fully synced
                            // account, within 416000 ms after the bootstrap window opens, on the
                            // home page, and not during a manual refresh.
                            if (coverage.FullAt == 0 && bootstrapWindow > 0 && now >= bootstrapWindow &&
                                now - bootstrapWindow < 416000 &&
                                !manualNotification && onHome && trail.Now.Page == "home")
                                home.FooterNote(L("Preparing playlist · ", "در حال آماده‌سازی پلی‌لیست · ") + NameOf(id));
                            try
                            {
                                try
                                {
                                    var (limited, used) = await SyncProvider(id, work, token);
                                    if (!operation.IsCancellationRequested)
                                    {
                                        now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                        // A limited Light result is not saved as success; the
                                        // clock is only marked Restricted, so its other times stay
                                        // as they were.
                                        SaveClock(key, !limited || work != CatalogWork.Light ? coverage.Succeeded(work, now, limited) : coverage with { Restricted = true });
                                        if (work == CatalogWork.Full)
                                        {
                                            notes.Add(key);
                                            if (limited) restricted++; else updated++;
                                        }
                                        // Listeners hear about the account when its data was used
                                        // or it just became restricted; a cached index for that
                                        // account is dropped first.
                                        if (used || limited && !coverage.Restricted)
                                        {
                                            if (id == indexId) index = null;
                                            catalogCommitted?.Invoke(id);
                                        }
                                    }
                                }
                                catch (OperationCanceledException) when (operation.IsCancellationRequested) { cancellation.ThrowIfCancellationRequested(); }
                                catch (Exception error) when (!cancellation.IsCancellationRequested)
                                {
                                    // Errors raised after the operation's own cancellation are not
                                    // recorded as failures.
                                    if (!operation.IsCancellationRequested)
                                    {
                                        SaveClock(key, coverage.Failed(work, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                                        // A hard refusal still notifies listeners, because the
                                        // account's catalog state has changed.
                                        if (SectionDirectory.HardRefusal(error))
                                        {
                                            if (id == indexId) index = null;
                                            catalogCommitted?.Invoke(id);
                                        }
                                        unconfirmed++;
                                        Hook.Log("CATALOG_" + work.ToString().ToUpperInvariant() + "_FAILED " + SectionDirectory.Summary(error.GetBaseException()));
                                    }
                                }
                            }
                            finally { timer.Stop(); if (automaticSection == operation) automaticSection = null; backgroundCatalogWork = null; currentCatalogWork = null; syncAccount = null; }
                        }
                        finally { operation.Dispose(); }
                    }
                }
                // After an automatic sweep, one playlist is pre-warmed unless running in lite
                // mode.
                if (!force && !manualRequested && !options.Lite && CanRunAutomatic()) await WarmOnePlaylist(ids, cancellation);
                // A request that arrived during a forced pass is absorbed; one that arrived during
                // an automatic pass loops again with force set.
                if (force) manualRequested = false;
                if (manualRequested) continue;
                if (manualNotification && onHome && (trail.Now.Page is "home" or "playlist" or "catalog"))
                {
                    var text = L("Playlists updated: ", "پلی‌لیست‌های به‌روز: ") + updated;
                    if (restricted > 0) text += L(" · restricted: ", " · محدود: ") + restricted;
                    if (unconfirmed > 0) text += L(" · unconfirmed: ", " · تأییدنشده: ") + unconfirmed;
                    if (trail.Now.Page == "home") { RefreshHome(false); home.UpdateVisibleStatuses(); }
                    home.FooterNote(text);
                }
                break;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception error)
        {
            Hook.Log("CATALOG_MAINTENANCE_FAILED " + error.GetBaseException().GetType().Name);
            if (manualNotification && onHome && !cancellation.IsCancellationRequested) home.FooterNote(L("Refresh could not finish", "به‌روزرسانی کامل نشد"));
        }
        finally { manualNotification = maintenanceRunning = false; }
    }

    /// <summary>
    /// Field order follows the Win32 MINMAXINFO layout of five points.
    /// </summary>
    private struct MinMaxInfo
    {
        public WinPoint Reserved, MaxSize, MaxPosition, MinTrack, MaxTrack;
    }
    /// <summary>
    /// Field order follows the Win32 MONITORINFO layout: size, monitor rectangle, work area, flags.
    /// </summary>
    private struct MonitorData
    {
        internal int Size;
        internal ScreenRect Bounds, Work;
        internal int Flags;
    }
    private struct ScreenRect
    {
        internal int X, Y, Right, Bottom;
    }
    private struct TestPoint
    {
        public int X, Y;
    }
    private struct WinPoint
    {
        public int X, Y;
    }
}
