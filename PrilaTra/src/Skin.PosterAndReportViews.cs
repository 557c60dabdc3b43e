/*
 * Adds nested types to Skin for the poster detail panel, a diagnostic report view and small
 * records for VOD choices, access receipts and favorites. PosterInfo.Show points the panel at a
 * tile and card, mirrors the card's image, and may start a delayed fetch of remote facts. Refresh
 * merges those remote facts with local ones into the text lines. ReportView keeps the full report
 * in a DiagnosticTerminal and uses a 40 ms timer to copy the next part of it into a read-only
 * TextBox, while a summary line is announced to screen readers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaColor = System.Windows.Media.Color;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using CornerRadius = System.Windows.CornerRadius;
using DataFormats = System.Windows.DataFormats;
using DpiScale = System.Windows.DpiScale;
using Point = System.Windows.Point;
using WpfSize = System.Windows.Size;
using Font = System.Windows.Media.FontFamily;
using PrilaTra.Core;
using SysNet = System.Net;

namespace PrilaTra;

internal sealed partial class Skin
{
    private sealed partial class PosterInfo
    {
        internal void Show(Tile tile, Button card = null, bool focused = false)
        {
            // The panel is rebuilt only when the tile or the card instance changes; repeated calls
            // for the same pair keep the fetched facts and go straight to the fetch check.
            if (chosen != tile || !ReferenceEquals(card, boundCard))
            {
                Pause();
                // Clears the previous tile's remote facts so they never merge into the new tile's
                // text.
                remote = PosterFacts.Empty;
                chosen = tile;
                boundCard = card;
                Image first = (card as ContentControl)?.Content is Grid outer
                    ? Logical(outer).OfType<Image>().FirstOrDefault()
                    : null;
                // A one-way binding to the card image's Source means art that loads into the card
                // later, including art loaded by Resolve below, also shows in the panel.
                if (first != null) img.SetBinding(Image.SourceProperty, new Binding("Source")
                {
                    Source = first,
                    Mode = BindingMode.OneWay,
                });
                else
                {
                    // Drops the link to the previous card's image before blanking the panel image.
                    BindingOperations.ClearBinding(img, Image.SourceProperty);
                    img.Source = null;
                }
                // A null tile clears every text line and returns before the fetch check, so no
                // fetch runs.
                if (tile == null)
                {
                    title.Text = meta.Text = genre.Text = synopsis.Text = "";
                    return;
                }
                // Tiles with a non-empty SeriesKey show the series name, and other tiles show
                // their own name.
                title.Text = tile.SeriesKey != "" ? tile.Show : tile.Name;
                Refresh(tile);
            }
            // A fetch starts only for a focused, non-null tile with a provider, no pending demand
            // and a live page token, and only while the merged facts still count as missing.
            if (!focused || tile == null || provider == null || demand != null
                || page.IsCancellationRequested || !CatalogTitleFacts.Missing(remote.Merge(CatalogTitleFacts.Local(tile))))
                return;
            // Linking to page means cancelling the page also cancels this fetch.
            CancellationTokenSource job = demand = CancellationTokenSource.CreateLinkedTokenSource(page);
            CancellationToken operation = job.Token;
            _ = Resolve();
            async Task Resolve()
            {
                try
                {
                    // The 300 ms wait skips fetches for tiles that focus passes over quickly;
                    // cancellation during the wait ends in the silent OperationCanceledException
                    // handler.
                    await Task.Delay(300, operation);
                    PosterFacts facts = await CatalogTitleFacts.Detail(provider, tile, series, access.Invoke(), operation);
                    operation.ThrowIfCancellationRequested();
                    // Throws the result away if the selection moved or a newer job replaced
                    // demand, so stale facts never overwrite the panel.
                    if (tile != chosen || !ReferenceEquals(job, demand)) return;
                    remote = facts;
                    CatalogTitleFacts.Remember(tile, facts);
                    Refresh(tile);
                    Grid outer = (card as ContentControl)?.Content as Grid;
                    Image loaded = outer != null ? Logical(outer).OfType<Image>().FirstOrDefault() : null;
                    string address;
                    // Loads art only when the card's image is still empty and the facts give a
                    // usable poster address; portrait images only, decoded 320 px wide.
                    if (loaded != null && loaded.Source == null
                        && !string.IsNullOrEmpty(address = this.address(facts.Poster)))
                    {
                        await Home.LoadArt(loaded, address, operation, decodeWidth: 320);
                        // A landscape picture is a backdrop, not a poster, so the card stays blank.
                        if (loaded.Source is System.Windows.Media.Imaging.BitmapSource picture && picture.PixelWidth > picture.PixelHeight) loaded.Source = null;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    // Logs only the base exception's type name, and nothing when the failure came
                    // with cancellation.
                    if (!operation.IsCancellationRequested) Hook.Log("WALL_FACTS " + exception.GetBaseException().GetType().Name);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the tile is still the chosen one, so late callers cannot write
        /// another tile's facts.
        /// </summary>
        internal void Refresh(Tile tile)
        {
            if (chosen != tile) return;
            PosterFacts facts = remote.Merge(CatalogTitleFacts.Local(tile));
            // Released is preferred over Year. For example, Released "" and Year "1999" give
            // "Release: 1999", and a blank value shows as "—".
            meta.Text = "Release: " + Val(facts.Released == "" ? facts.Year : facts.Released)
                + "     •     Rating: " + Val(facts.Rating);
            genre.Text = "Genre: " + Val(facts.Genre);
            synopsis.Text = "Synopsis: " + Val(facts.Plot);

            static string Val(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;
        }
    }

    /// <summary>
    /// Holds one VOD pick: the title, account and series flag must be set when it is created, and
    /// the order, shelf, season and episode are filled in later.
    /// </summary>
    private sealed class VodSelection
    {
        internal required Tile Title;
        internal required string Account;
        internal required bool Series;
        internal IReadOnlyList<Tile> Order;
        internal EpisodeShelf Shelf;
        internal int? Season;
        internal EpisodeTarget Episode;
        internal bool LocalShelf;
    }

    /// <summary>
    /// Small records pairing a season number or episode tile with its label, and a MAC with its
    /// access decision.
    /// </summary>
    private sealed record SeasonChoice(int Number, string Label);
    private sealed record EpisodeChoice(Tile Tile, string Label);
    private sealed record AccessReceipt(string Mac, DeviceAccessState Decision);

    /// <summary>
    /// Shows a report in a terminal-style TextBox that reveals the text a part at a time, with a
    /// scrollable summary line below it.
    /// </summary>
    private sealed class ReportView
    {
        internal readonly Grid View = new();
        internal readonly TextBox Terminal;
        private readonly DiagnosticTerminal buffer = new();
        private readonly TextBlock summary;
        private readonly DispatcherTimer timer;
        private readonly bool lite;
        private bool instant;
        private string full = "";

        internal ReportView(string name, bool lite)
        {
            // Animation is skipped when lite is asked for or the system has client-area animation
            // turned off.
            this.lite = lite || !SystemParameters.ClientAreaAnimation;
            View.ClipToBounds = true;
            View.FlowDirection = FlowDirection.LeftToRight;
            Rows(View, [Star(1), GridLength.Auto]);
            Terminal = new TextBox
            {
                IsReadOnly = true, IsReadOnlyCaretVisible = false,
                Foreground = Brush("#00FF66"), Background = Brush("#070B09"),
                BorderBrush = Brush("#435649"), BorderThickness = new Thickness(1),
                FontFamily = new("Consolas"), FontSize = 16,
                Padding = new(14, 10, 14, 10), TextWrapping = TextWrapping.Wrap,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                FlowDirection = FlowDirection.LeftToRight,
            };
            AutomationProperties.SetName(Terminal, name);
            View.Children.Add(Terminal);
            summary = Text("", 15, "#F4F0E8", true);
            summary.Margin = new Thickness(10, 4, 10, 4);
            AutomationProperties.SetAutomationId(summary, "DiagnosticSummary");
            AutomationProperties.SetLiveSetting(summary, AutomationLiveSetting.Polite);
            ScrollViewer summaryScroll = new()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 70, Content = summary,
            };
            // The summary's height cap follows 30% of the view, up to 100 px. For example, a 200
            // px view gives 60 px.
            View.SizeChanged += (_, _) => summaryScroll.MaxHeight = Math.Min(100, View.ActualHeight * .3);
            Row(View, summaryScroll, 1);
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += (_, _) => Tick();
            // A click or Enter/Space reveals the whole report at once.
            Terminal.PreviewMouseLeftButtonDown += (_, _) => Reveal();
            Terminal.PreviewKeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Space)
                {
                    Reveal();
                    e.Handled = true;
                }
                else if (e.Key is Key.Up or Key.Down)
                {
                    // Up/Down scroll by 48 px, but only while there is room to scroll; otherwise
                    // the key stays unhandled.
                    if (e.Key == Key.Up && Terminal.VerticalOffset > 0)
                        Terminal.ScrollToVerticalOffset(Math.Max(0, Terminal.VerticalOffset - 48));
                    else if (e.Key == Key.Down && Terminal.VerticalOffset + Terminal.ViewportHeight
                        < Terminal.ExtentHeight - 1)
                        Terminal.ScrollToVerticalOffset(Terminal.VerticalOffset + 48);
                    else return;
                    e.Handled = true;
                }
            };
            // The timer halts when the terminal unloads or hides, and resumes on showing only if
            // typing is still animated.
            Terminal.Unloaded += (_, _) => timer.Stop();
            Terminal.IsVisibleChanged += (_, _) =>
            {
                if (!Terminal.IsVisible) timer.Stop();
                else if (full != "")
                {
                    if (!this.lite && !instant) timer.Start();
                    Tick();
                }
            };
        }

        /// <summary>
        /// Stores the report and summary and shows at once whatever the buffer gives for now; reset
        /// clears a previous reveal so typing runs again.
        /// </summary>
        internal void Set(string text, string message, bool reset = false)
        {
            if (reset) instant = false;
            bool changed = summary.Text != message;
            summary.Text = message;
            // The live-region event is raised only when the summary text actually changed and some
            // automation client is listening.
            if (changed)
            {
                AutomationProperties.SetName(summary, "Diagnostic summary: " + message);
                if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                    UIElementAutomationPeer.CreatePeerForElement(summary)?.RaiseAutomationEvent(
                        AutomationEvents.LiveRegionChanged);
            }
            full = text;
            AutomationProperties.SetHelpText(Terminal, full);
            // The buffer gets the current tick count with the text, and Tick later advances it by
            // elapsed time.
            buffer.Set(full, Environment.TickCount64);
            Tick();
            if (!lite && !instant && Terminal.IsVisible && Terminal.Text != full)
                timer.Start();
        }

        /// <summary>
        /// A new run starts from an empty terminal and summary, typing again even after a reveal.
        /// </summary>
        internal void Start() => Set("", "", true);

        void Tick()
        {
            // Asks the buffer for the text due now, passing true when typing is skipped.
            string next = buffer.Advance(Environment.TickCount64, lite || instant), old = Terminal.Text;
            if (next != old)
            {
                // Records whether the view was at the bottom (2 px tolerance) so auto-scroll
                // follows new text only if the reader had not scrolled up.
                bool bottom = Terminal.VerticalOffset + Terminal.ViewportHeight
                    >= Terminal.ExtentHeight - 2;
                // When the new text extends the old, only the tail is appended. For example, old
                // "ab" and next "abc" append "c"; any other change replaces the whole text.
                if (next.StartsWith(old, StringComparison.Ordinal))
                    Terminal.AppendText(next[old.Length..]);
                else Terminal.Text = next;
                if (bottom) Terminal.ScrollToEnd();
            }
            // The timer stops once the terminal shows the full report.
            if (next == full) timer.Stop();
        }

        void Reveal()
        {
            // instant stays on until a Set call with reset clears it.
            instant = true;
            Tick();
        }
    }

    private sealed record FavoriteWallEntry(string Owner, FavoriteSlot Folder, SavedFavorite Saved, Tile Tile)
    {
        /// <summary>
        /// A favorite's identity is built from the owner plus the saved item's kind and key, not
        /// from the folder or the tile.
        /// </summary>
        internal string Identity => UiParityPolicy.FavoriteIdentity(Owner, Saved.Kind, Saved.Key);
    }
}
