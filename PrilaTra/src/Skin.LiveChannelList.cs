/*
 * Supports the live-channel view of the Skin: a virtualized, numbered channel list, per-binding
 * state for observing playback freezes, a helper that overlays the native player on a slot and
 * later puts it back, and the LivePane's fields. LiveChannelList.Show wraps each tile with its
 * position; recycled ChannelRow containers then get Clear and Bind calls as rows scroll in and
 * out, and each row sends focus, clicks and arrow keys to the LivePane or the folder list.
 * SurfaceBounds changes the player layout when it is constructed, Place moves the player over a
 * slot, and Restore writes the captured values back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using PrilaTra;
using LibVLC = global::LibVLCSharp.Shared.LibVLC;

namespace PrilaTra
{
    internal sealed partial class Skin
    {
        /// <summary>
        /// LoadMore defaults to null, so a record built without it carries no loader for further
        /// pages.
        /// </summary>
        private sealed record FilterFolderRows(
            IReadOnlyList<Tile> Titles,
            FilterMetadataQueue Queue,
            SectionDirectory Directory,
            Func<CancellationToken, Task<FilterMetadataQueue>> LoadMore = null);

        /// <summary>
        /// Holds the player, media and buffer watcher bound for freeze sampling, together with the
        /// timeline and the reporting marks that outlive a single binding.
        /// </summary>
        private sealed class FreezeObservation
        {
            internal VlcBufferWatcher Watcher;
            internal LibVLCSharp.Shared.Media BoundMedia;
            internal LibVLCSharp.Shared.MediaPlayer BoundPlayer;
            internal long SampleAt;
            internal long LoggedAt;
            internal SampledFreeze ReportedFreeze;
            internal bool ReportedRecovery;
            internal readonly FreezeTimeline Timeline = new FreezeTimeline();
            internal string EvidenceKey = "";
            /// <summary>
            /// Records which pinned captures have already been traced, so each finished capture is
            /// written once while it stays pinned.
            /// </summary>
            internal readonly HashSet<FreezeCapture> ExportedCaptures = new HashSet<FreezeCapture>();

            internal void ExportFinishedCaptures()
            {
                FreezeCapture[] pinned = Timeline.PinnedCaptures();
                // Captures that are no longer pinned are dropped from the set first, which keeps
                // it no larger than the pinned list; a capture that is pinned again later will be
                // traced again.
                ExportedCaptures.RemoveWhere(c => !pinned.Contains(c));
                foreach (FreezeCapture capture in pinned.Where(c => c.Finished))
                {
                    // Add returns false for a capture already in the set, and that is what stops a
                    // repeated trace on later calls.
                    if (ExportedCaptures.Add(capture))
                        TracePlaybackSample("GALRETO-FREEZE-WINDOW content=" + EvidenceKey + "\n" + string.Join("\n", capture.Dump()));
                }
            }

            /// <summary>
            /// Disposes the watcher and drops the bound player and media. The timeline is
            /// interrupted before the export, so the export reads the timeline as it stands after
            /// the interruption.
            /// </summary>
            internal void Unbind()
            {
                Watcher?.Dispose();
                Watcher = null;
                BoundPlayer = null;
                BoundMedia = null;
                Timeline.Interrupt();
                ExportFinishedCaptures();
                // Zeroing both timestamps makes the next binding start its sampling and logging
                // from scratch.
                SampleAt = LoggedAt = 0L;
                // Marks the timeline's latest freeze, and its recovery state, as already reported,
                // so a later binding does not announce them again.
                ReportedFreeze = Timeline.Latest;
                ReportedRecovery = ReportedFreeze?.Recovered ?? false;
            }
        }

        /// <summary>
        /// Pairs a tile with its zero-based position in the shown list; the position drives both
        /// the displayed number and up/down navigation.
        /// </summary>
        private readonly record struct NumberedChannel(Tile Tile, int Index);

        /// <summary>
        /// Items are NumberedChannel values, and each one is shown in a ChannelRow that the
        /// recycling panel reuses.
        /// </summary>
        private sealed class LiveChannelList : ItemsControl
        {
            readonly Skin owner;
            readonly LivePane pane;
            readonly ListBox folders;
            readonly CancellationToken page;
            readonly Func<Tile, Image, CancellationToken, Task> loadLogo;
            internal LiveChannelList(Skin owner, LivePane pane, ListBox folders, CancellationToken page,
                Func<Tile, Image, CancellationToken, Task> loadLogo)
            {
                this.owner = owner; this.pane = pane; this.folders = folders; this.page = page; this.loadLogo = loadLogo;
                Style = owner.LiveStyle("LiveChannelList");
                Focusable = false;
                AutomationProperties.SetName(this, "Channels");
                VirtualizingPanel.SetIsVirtualizing(this, true);
                // Recycling reuses row containers for different channels, which is why Bind always
                // clears first.
                VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
                VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
                // Retain half a viewport above and below the visible channel
                // strip while logo work is deferred to virtual rows.
                VirtualizingPanel.SetCacheLength(this, new VirtualizationCacheLength(0.5));
                VirtualizingPanel.SetCacheLengthUnit(this, VirtualizationCacheLengthUnit.Page);
            }
            /// <summary>
            /// Null until the template has been applied, so callers use the null-conditional
            /// operator.
            /// </summary>
            internal CatalogScrollViewer Scroll => Template?.FindName("Scroller", this) as CatalogScrollViewer;
            /// <summary>
            /// The items are NumberedChannel values, never ChannelRow, so in practice a new
            /// ChannelRow is generated for each container.
            /// </summary>
            protected override bool IsItemItsOwnContainerOverride(object item) => item is ChannelRow;
            protected override DependencyObject GetContainerForItemOverride() => new ChannelRow(this);
            protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
            {
                base.PrepareContainerForItemOverride(element, item);
                ((ChannelRow)element).Bind((NumberedChannel)item);
            }
            /// <summary>
            /// Clear cancels the row's logo load before the container goes back for reuse.
            /// </summary>
            protected override void ClearContainerForItemOverride(DependencyObject element, object item)
            {
                ((ChannelRow)element).Clear();
                base.ClearContainerForItemOverride(element, item);
            }
            internal void Show(List<Tile> rows)
            {
                // A null list clears the items. Three tiles become indexes 0, 1 and 2, which rows
                // show as 01, 02 and 03.
                ItemsSource = rows == null ? null : rows.Select((tile, i) => new NumberedChannel(tile, i)).ToArray();
                Scroll?.ScrollToTop();
            }
            internal void Changed()
            {
                // Only rows that currently exist in the visual tree are refreshed; a row realized
                // later gets its state from UpdateState inside Bind.
                foreach (ChannelRow row in WalkVisual(this).OfType<ChannelRow>()) row.UpdateState();
            }
            internal void FocusAt(int at)
            {
                // An out-of-range index returns without moving focus, so pressing Up on the first
                // row (index -1) or Down on the last leaves focus where it is.
                if (at < 0 || at >= Items.Count || page.IsCancellationRequested)
                    return;
                // Layout runs before the scroll so the virtualizing panel exists, and again after
                // it so the container for the index is realized before it is looked up.
                ApplyTemplate();
                UpdateLayout();
                WalkVisual(this).OfType<VirtualizingStackPanel>()
                    .FirstOrDefault()?.BringIndexIntoViewPublic(at);
                UpdateLayout();
                // If the container is still not realized, nothing is focused.
                if (ItemContainerGenerator.ContainerFromIndex(at) is ChannelRow row)
                {
                    row.Focus();
                    row.BringIntoView();
                }
            }
            /// <summary>
            /// Focuses the row showing this tile's channel; a tile that is not in the list leaves
            /// focus where it is.
            /// </summary>
            internal void FocusGroup(Tile tile)
            {
                // Matches rows with SameLive rather than by reference. The property pattern
                // rejects the default struct that FirstOrDefault returns when no row matches.
                if (tile != null && Items.OfType<NumberedChannel>().FirstOrDefault(c => SameLive(c.Tile, tile)) is { Tile: not null } row)
                    FocusAt(row.Index);
            }
            /// <summary>
            /// The row a sideways move lands on: the pane's selected channel when its row is
            /// realized, otherwise the first realized row.
            /// </summary>
            internal UIElement LeftAnchor()
            {
                // Only rows that are bound have a Tile in Tag; rows that have been cleared are
                // skipped.
                var rows = WalkVisual(this).OfType<ChannelRow>().Where(r => r.Tag is Tile).ToList();
                // The fallback orders rows by container index, because the order of the visual
                // tree can differ from item order under recycling.
                return rows.FirstOrDefault(r => pane.IsSelected((Tile)r.Tag)) ?? rows.OrderBy(ItemContainerGenerator.IndexFromContainer).FirstOrDefault();
            }
            private sealed class ChannelRow : System.Windows.Controls.Button
            {
                readonly LiveChannelList lane;
                readonly TextBlock number;
                readonly LiveMarquee label;
                readonly Border marker;
                readonly Image logo;
                /// <summary>
                /// Cancellation source for the current binding's logo load; it is linked to the
                /// page token and replaced on every Bind.
                /// </summary>
                CancellationTokenSource art;
                /// <summary>
                /// -1 marks a row that is not bound.
                /// </summary>
                int index = -1;
                internal ChannelRow(LiveChannelList lane)
                {
                    this.lane = lane;
                    Style = lane.owner.LiveStyle("LiveChannel");
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                    var content = new System.Windows.Controls.Grid { Margin = new Thickness(2, 0, 3, 0) };
                    // Column 0 is 38 wide and holds the number, the optional logo drawn over it,
                    // and the playing marker on its left edge.
                    content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
                    content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    number = Text("", 10, "#F2BD77", true);
                    number.Name = "ChannelNumber";
                    number.TextWrapping = TextWrapping.NoWrap;
                    number.Margin = new Thickness(0);
                    number.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    number.VerticalAlignment = VerticalAlignment.Center;
                    content.Children.Add(number);
                    // In Lite mode no logo is created and logo stays null, so every logo path
                    // checks it for null.
                    if (!lane.owner.options.Lite)
                    {
                        logo = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(2), Width = 28, Height = 28 };
                        content.Children.Add(logo);
                    }
                    label = new LiveMarquee { Margin = new Thickness(4, 0, 1, 0) };
                    System.Windows.Controls.Grid.SetColumn(label, 1);
                    content.Children.Add(label);
                    marker = new Border { Width = 3, Background = Brush("#A63355"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 5, 0, 5), IsHitTestVisible = false, Visibility = Visibility.Hidden };
                    content.Children.Add(marker);
                    Content = content;
                    GotKeyboardFocus += (a, b) => { if (Tag is Tile t) lane.pane.Highlight(t); };
                    Click += (a, b) => { if (Tag is Tile t) lane.pane.Select(t); };
                    ContextMenuOpening += (a, e) => {
                        Tile t = Tag as Tile;
                        // Marking the event handled cancels the menu when the row is unbound or
                        // access to its content is denied; otherwise the favorite actions replace
                        // the placeholder menu set in Bind.
                        if (t == null || !lane.owner.ContentAccess(lane.owner.Selected, t.Item, t.Group)) { e.Handled = true; return; }
                        ContextMenu = lane.owner.FavoriteActions(t.Item, "live");
                    };
                    PreviewKeyDown += (a, e) => {
                        Tile t = Tag as Tile;
                        if (t == null) return;
                        // Auto-repeated Enter presses are ignored, so holding the key selects the
                        // channel once.
                        if (e.Key == Key.Enter) { if (!e.IsRepeat) lane.pane.Select(t); }
                        else if (e.Key == Key.Up || e.Key == Key.Down) lane.FocusAt(index + (e.Key == Key.Up ? -1 : 1));
                        else if (e.Key == Key.Left) {
                            // Focuses the folder list and then, if it is realized, the container
                            // of the selected folder, so focus lands on an item and not only on
                            // the list.
                            lane.folders.Focus();
                            if (lane.folders.ItemContainerGenerator.ContainerFromIndex(lane.folders.SelectedIndex) is ListBoxItem item)
                                item.Focus();
                        } else if (e.Key == Key.Right) lane.pane.FocusActions();
                        else return;
                        // Only the keys handled above are marked handled; any other key returns
                        // early and keeps bubbling.
                        e.Handled = true;
                    };
                }
                /// <summary>
                /// Clear runs first, so a recycled row drops the previous channel's logo, number
                /// and pending load before it takes the new one.
                /// </summary>
                internal void Bind(NumberedChannel entry)
                {
                    Clear();
                    Tile tile = entry.Tile;
                    index = entry.Index;
                    Tag = tile;
                    AutomationProperties.SetName(this, tile.Name);
                    label.Caption = tile.Name;
                    // Index 0 shows as 01, and index 99 shows as 100 because the format only pads
                    // to two digits.
                    number.Text = (index + 1).ToString("00");
                    // A placeholder menu; ContextMenuOpening replaces it with the favorite actions
                    // or cancels the menu.
                    ContextMenu = lane.owner.home.NewSelectorMenu();
                    UpdateState();
                    if (logo != null)
                    {
                        // Linked to the page token, so either leaving the page or a Clear on this
                        // row stops the load.
                        art = CancellationTokenSource.CreateLinkedTokenSource(lane.page);
                        // The load captures its own source, so a rebind that replaces art does not
                        // change the cancellation checks of this load.
                        CancellationTokenSource source = art;
                        async Task loadArtAsync()
                        {
                            try
                            {
                                await lane.loadLogo(tile, logo, source.Token);
                                // The number remains until an async logo
                                // assignment succeeds; rebinding restores it.
                                if (!source.IsCancellationRequested && logo.Source != null)
                                    number.Visibility = Visibility.Hidden;
                            }
                            catch (OperationCanceledException) { }
                            catch (Exception ex) { if (!source.IsCancellationRequested) Hook.Log("LIVE_ART " + ex.GetBaseException().GetType().Name); }
                        }
                        // Started without awaiting; every exception is caught inside, and
                        // cancellation is ignored.
                        _ = loadArtAsync();
                    }
                }
                internal void Clear()
                {
                    // Cancelled before it is disposed, so a running load sees the cancellation
                    // instead of a disposed source.
                    art?.Cancel();
                    art?.Dispose();
                    art = null;
                    if (logo != null) logo.Source = null;
                    number.Visibility = Visibility.Visible;
                    number.Text = "";
                    index = -1;
                    ContextMenu = null;
                    Tag = null;
                }
                /// <summary>
                /// Updates the label's selection look and shows the marker only when the pane
                /// reports this row's tile as playing.
                /// </summary>
                internal void UpdateState()
                {
                    bool selected = Tag is Tile tile && lane.pane.IsSelected(tile);
                    label.Select(selected);
                    marker.Visibility = Tag is Tile playing && lane.pane.IsPlaying(playing) ? Visibility.Visible : Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Snapshots the player layout it is about to change, so that Restore can write back
        /// exactly those values.
        /// </summary>
        private sealed class SurfaceBounds
        {
            readonly Skin owner;
            readonly System.Windows.Controls.Grid native, player;
            readonly System.Windows.Controls.Border controls;
            readonly int row, span, col, colspan;
            readonly Visibility visibility, controlsVis;
            readonly System.Windows.HorizontalAlignment horizontal;
            readonly System.Windows.VerticalAlignment vertical;
            readonly RowDefinition controlsRow;
            readonly GridLength controlsHeight;
            readonly Thickness margin;
            readonly double width, height;
            readonly bool enabled;
            internal SurfaceBounds(Skin owner)
            {
                this.owner = owner;
                player = (System.Windows.Controls.Grid)owner.window.FindName("PlayerGrid");
                native = (System.Windows.Controls.Grid)player.Parent;
                controls = (System.Windows.Controls.Border)owner.window.FindName("ControlsBar");
                controlsRow = player.RowDefinitions[1];
                controlsHeight = controlsRow.Height;
                // The original height of the controls row is kept in controlsHeight before the row
                // is collapsed to zero.
                controlsRow.Height = new GridLength(0);
                row = System.Windows.Controls.Grid.GetRow(native);
                span = System.Windows.Controls.Grid.GetRowSpan(native);
                col = System.Windows.Controls.Grid.GetColumn(player);
                colspan = System.Windows.Controls.Grid.GetColumnSpan(player);
                visibility = native.Visibility;
                controlsVis = controls.Visibility;
                enabled = player.IsEnabled;
                horizontal = player.HorizontalAlignment;
                vertical = player.VerticalAlignment;
                margin = player.Margin;
                width = player.Width;
                height = player.Height;
                // The native grid spans every root row, and the player spans every column aligned
                // top-left, so its margin alone sets its on-screen position.
                System.Windows.Controls.Grid.SetRow(native, 0);
                // Math.Max keeps the span at least 1 when the root defines no rows.
                System.Windows.Controls.Grid.SetRowSpan(native, Math.Max(1, owner.root.RowDefinitions.Count));
                System.Windows.Controls.Grid.SetColumn(player, 0);
                System.Windows.Controls.Grid.SetColumnSpan(player, native.ColumnDefinitions.Count);
                player.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                player.VerticalAlignment = VerticalAlignment.Top;
                // A disabled player receives no input while it sits over the slot as an overlay.
                player.IsEnabled = false;
                controls.Visibility = Visibility.Collapsed;
                native.Visibility = Visibility.Visible;
            }
            internal void Place(FrameworkElement slot)
            {
                // A slot that has no size yet or is not under the root leaves the player where it
                // is.
                if (slot.ActualWidth < 1 || slot.ActualHeight < 1 || !slot.IsDescendantOf(owner.root)) return;
                Point p = slot.TranslatePoint(new Point(0, 0), owner.root);
                // Negative offsets are clamped to zero: a slot scrolled to y = -40 puts the
                // player's top at 0 at full slot height, which shifts it down rather than cropping
                // it.
                Thickness m = new Thickness(Math.Max(0, p.X), Math.Max(0, p.Y), 0, 0);
                if (player.Margin != m) player.Margin = m;
                if (player.Width != slot.ActualWidth) player.Width = slot.ActualWidth;
                if (player.Height != slot.ActualHeight) player.Height = slot.ActualHeight;
            }
            internal void Restore(bool show)
            {
                player.IsEnabled = enabled;
                controlsRow.Height = controlsHeight;
                controls.Visibility = controlsVis;
                System.Windows.Controls.Grid.SetColumn(player, col);
                System.Windows.Controls.Grid.SetColumnSpan(player, colspan);
                player.Margin = margin;
                player.Width = width;
                player.Height = height;
                player.HorizontalAlignment = horizontal;
                player.VerticalAlignment = vertical;
                System.Windows.Controls.Grid.SetRow(native, row);
                System.Windows.Controls.Grid.SetRowSpan(native, span);
                // Passing true forces the native grid visible; false brings back the visibility
                // captured at construction.
                native.Visibility = show ? Visibility.Visible : visibility;
            }
        }

        private sealed partial class LivePane
        {
            readonly Skin o;
            readonly System.Windows.Controls.Grid panel, slot;
            readonly TextBlock name, status, now, next, targetNote;
            readonly StackPanel footer;
            readonly System.Windows.Controls.Button watch;
            System.Windows.Shapes.Path heart;
            readonly string account;
            System.Windows.Controls.Button search, favorite, analysis, report;
            readonly DispatcherTimer timer;
            readonly CancellationToken ct;
            readonly CancellationTokenRegistration registration;
            /// <summary>
            /// Layout snapshot taken while the player is overlaid on a slot.
            /// </summary>
            SurfaceBounds bounds;
            /// <summary>
            /// The channel whose selection is committed and the channel currently under keyboard
            /// focus.
            /// </summary>
            Tile active, highlight;
            bool held, disposed, frameChecked;
            internal Action<Tile> SelectedTile;
            internal Action ChangedTile;
            internal Action<Tile> FocusRow;
            FrameworkElement analysisSlot;
            CancellationTokenSource logoWork;
            string suspendedSource;
            internal Action Returned;
            /// <summary>
            /// The highlighted channel takes precedence, and the active one is used only when
            /// nothing is highlighted.
            /// </summary>
            Tile Target { get { return highlight ?? active; } }
            internal System.Windows.Controls.Grid View { get { return panel; } }
        }
    }
}
