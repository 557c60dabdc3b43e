/*
 * Builds three pages and wires each to a closure class that fills it in the background: the
 * box-office poster wall with its tabs, a title's detail page, and the week-based football match
 * guide. FeedPage and Detail pick which of these builders draws a Place. A background loop works
 * through a filter metadata queue while its folder is on screen, with at most one request running
 * at a time. Playback sampling turns LibVLC statistics into a freeze timeline, writes throttled
 * trace lines to a size-capped log and supplies the same evidence to reports. The last methods
 * build per-account file paths for history artwork and marks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using PrilaTra.Core;

namespace PrilaTra {
    sealed partial class Skin {
        /// <summary>
        /// Builds the wall as three rows: the label bar in row 0, the 6×2 poster grid in row 1
        /// under a centred loading caption, and the tab strip in row 2. The page returns at once
        /// and CinemaWall fills the grid asynchronously.
        /// </summary>
        Grid CinemaWallPage(Place p, CancellationToken ct) {
            // An empty tab falls back to "shows", which also decides which tab button is marked
            // active.
            string tab = p.Tab == "" ? "shows" : p.Tab;
            Grid stage = Stage("#030611");
            Rows(stage, GridLength.Auto, Star(86), Star(14));
            UniformGrid wall = new UniformGrid { Columns = 6, Rows = 2 };
            Row(stage, wall, 1);

            TextBlock loading = Caption("Loading Box Office…", 17, "#DBD6DB", false);
            loading.HorizontalAlignment = HorizontalAlignment.Center;
            Row(stage, loading, 1);

            UniformGrid tabs = new UniformGrid { Rows = 1, Columns = 7 };
            Row(stage, tabs, 2);
            foreach (var t in Metadata.BoxTabs) {
                // ToTitleCase capitalises each word of the tab label, so "top rated" shows as "Top
                // Rated".
                TextBlock tt = Caption(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(t.Item2), 15, "#FFFFFF", false);
                tt.TextWrapping = TextWrapping.Wrap;
                tt.TextAlignment = TextAlignment.Center;
                // Each tab replaces the page with a new Place that keeps the current search, sort
                // and name; the router then draws the wall for that tab.
                Button b = FeatureButton(t.Item2, "CinemaTab", () => Replace(Place.Feed(t.Item1, "", "boxoffice", p.Search, p.Sort, p.Name)), tt);
                // Only the button whose key matches the current tab gets the "active" tag; every
                // other tab gets null.
                b.Tag = t.Item1 == tab ? "active" : null;
                tabs.Children.Add(b);
            }
            DockPanel labelBar = new DockPanel {
                Background = Brush("#100D13"),
                Margin = new Thickness(14, 0, 0, 0),
                LastChildFill = true
            };
            labelBar.Children.Add(Caption("BOX OFFICE", 15, "#F6DDE5", true));
            Row(stage, labelBar, 0);

            // The force flag is read once and cleared right away, so only this draw asks for a
            // fresh feed. A later rebuild gets false unless something sets the flag again.
            bool force = forceFeed;
            forceFeed = false;
            // The wall keeps its state in its closure class, whose Load draws the tab's chart and
            // offers Retry when the chart cannot be read.
            _ = new CinemaWall { tab = tab, owner = this, p = p, force = force, ct = ct, loading = loading, wall = wall, stage = stage }.Load();
            return stage;
        }

        /// <summary>
        /// Draws a title from the details cache keyed by p.Id, and shows only a placeholder when
        /// the id is missing. The stage layers the backdrop image, a dark overlay and a three-row
        /// grid holding the poster and info columns (23% and 77%) and a cast row underneath.
        /// </summary>
        Grid CinemaDetailPage(Place p) {
            Grid stage = Stage("#100D12");
            if (!details.TryGetValue(p.Id, out Listing item)) { stage.Children.Add(Text("Title unavailable", 15, "#F3EDEE", false)); return stage; }
            // The page request token is captured once, so navigating away cancels the story
            // request started below.
            CancellationToken ct = pageRequest.Token;
            CinemaDetail view = new CinemaDetail { owner = this, ct = ct, item = item };
            Action<Panel, string> Accent = delegate(Panel panel, string g) {
                TextBlock b = Caption(g, 15, "#F593B6", true);
                b.Margin = new Thickness(0, 10, 0, 4);
                panel.Children.Add(b);
            };
            Image bg = new Image { Stretch = Stretch.UniformToFill };
            stage.Children.Add(bg);
            view.Art(bg, item.Backdrop, 1100);
            stage.Children.Add(new Border { Background = Brush("#CB0A070B") });
            Grid side = new Grid();
            Rows(side, GridLength.Auto, Star(1), GridLength.Auto);
            stage.Children.Add(side);
            // Rows gave row 0 an Auto height; setting it to zero keeps that row from taking any
            // space.
            side.RowDefinitions[0].Height = new GridLength(0);
            Grid content = new Grid { Margin = new Thickness(20, 5, 20, 8) };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(0.23) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(0.77) });
            Row(side, content, 1);
            Image poster = new Image { Stretch = Stretch.UniformToFill };
            content.Children.Add(new Border { ClipToBounds = true, Background = Brush("#131016"), Child = poster });
            view.Art(poster, item.Art, 500);
            StackPanel info = new StackPanel { Margin = new Thickness(22, 2, 7, 0) };
            ScrollViewer scroll = Scroll(info);
            Grid.SetColumn(scroll, 1);
            content.Children.Add(scroll);
            // The heading size is 2.7% of the home width clamped to 24–40. A 1200 px window gives
            // 32.4, and an 800 px window gives 21.6, which clamps to 24.
            TextBlock heading = Caption(item.Title, Math.Clamp(home.ActualWidth * 0.027, 24, 40), "#FFFFFF", true);
            heading.TextWrapping = TextWrapping.Wrap;
            info.Children.Add(heading);
            TextBlock facts = Text(item.Meta, 17, "#E1DCDD", false);
            info.Children.Add(facts);
            TextBlock genres = Text("", 15, "#D8CDCF", false);
            info.Children.Add(genres);
            Accent(info, "OVERVIEW");
            TextBlock overview = Text(item.Detail == "" ? "No overview available." : item.Detail, 17, "#F3EDEE", false);
            info.Children.Add(overview);
            // TV titles are labelled Creator and others Director, with a dash until Load fills in
            // the name.
            TextBlock director = Text(item.MediaType == "tv" ? "Creator: —" : "Director: —", 15, "#F3EDEE", false);
            info.Children.Add(director);
            TextBlock released = Text("", 14, "#F3EDEE", false);
            info.Children.Add(released);

            StackPanel castPanel = new StackPanel { Margin = new Thickness(20, 0, 20, 10) };
            Row(side, castPanel, 2);
            Accent(castPanel, "CAST");
            TextBlock castNote = Caption("Loading cast…", 13, "#C8BEC4", false);
            castPanel.Children.Add(castNote);
            UniformGrid cast = new UniformGrid { Columns = 6, Rows = 1 };
            castPanel.Children.Add(cast);
            // The page keeps its controls in its closure class, whose Load fills in the facts, the
            // cast and the trailer from the title's story; any failure leaves a note in the cast row.
            view.castNote = castNote; view.heading = heading; view.overview = overview; view.genres = genres;
            view.facts = facts; view.director = director; view.released = released; view.poster = poster;
            view.bg = bg; view.cast = cast; view.info = info;
            _ = view.Load();

            return stage;
        }

        /// <summary>
        /// Draws the match guide for one week of seven days starting at firstDay. The league list
        /// sits on the left (32%), and on the right are the day buttons, the banner and the
        /// scrolling match list; MatchBoard loads and renders them after the method returns.
        /// </summary>
        Grid FootballGuide(CancellationToken ct) {
            DateTime today = DateTime.Today;
            DateTime firstDay = MatchGuide.Monday(today);
            // A picked day outside the current week is reset to today. If it is kept, a week-old
            // selection never points at a day with no button.
            if (matchDay < firstDay || matchDay > firstDay.AddDays(6)) matchDay = today;
            Grid stage = Stage("#04070D");
            Rows(stage, GridLength.Auto, Star(1));
            Image backdrop = new Image { Stretch = Stretch.UniformToFill, IsHitTestVisible = false };
            Grid.SetRowSpan(backdrop, 2);
            stage.Children.Add(backdrop);
            // The photo backdrop is skipped in lite mode and when the environment variable checked
            // here equals "1".
            if (!options.Lite && Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") != "1") Home.LoadArt(backdrop, "https://images.unsplash.com/photo-1579952363873-27f3bade9f55?auto=format&fit=crop&w=1800&q=82", ct, null, 1500, null, false, false);
            // This horizontal gradient over the backdrop is most opaque at the left edge, so the
            // league list stays readable over the photo.
            Border shade = new Border { IsHitTestVisible = false, Background = new LinearGradientBrush {
                StartPoint=new Point(0,0), EndPoint=new Point(1,0), GradientStops=new GradientStopCollection {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#FA030710"),0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#EE090E17"),.5),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#DF050910"),1) } } };
            Grid.SetRowSpan(shade, 2); stage.Children.Add(shade);
            DockPanel header = new DockPanel { Margin = new Thickness(20, 10, 20, 8) };
            Row(stage, header, 0);
            TextBlock logo = Caption("PRILATRA", 16, "#B9BFD1", false);
            DockPanel.SetDock(logo, Dock.Right); header.Children.Add(logo);
            // The title size is 2.4% of the home width clamped to 22–34; a 1000 px window gives
            // 24.
            TextBlock title = Caption("MATCH DAY", Math.Clamp(home.ActualWidth * 0.024, 22, 34), "#FFFFFF", true);
            title.Margin = new Thickness(16, 0, 0, 0);
            header.Children.Add(title);
            Grid body = new Grid { Margin = new Thickness(20, 3, 20, 15) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(32) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(68) });
            Row(stage, body, 1);

            DockPanel leaguePanel = new DockPanel();
            HorizontalRailBorder leagues = new HorizontalRailBorder {
                Margin = new Thickness(0, 0, 14, 0),
                Padding = new Thickness(5, 2, 5, 6),
                BorderBrush = Brush("#29313E"),
                Background = Brush("#C10A0E17"),
                Child = leaguePanel
            };
            body.Children.Add(leagues);
            TextBlock leagueTitle = Caption("LEAGUES", 20, "#FFFFFF", true);
            leagueTitle.Margin = new Thickness(10);
            DockPanel.SetDock(leagueTitle, Dock.Top);
            leaguePanel.Children.Add(leagueTitle);
            StackPanel leagueList = new StackPanel();
            leaguePanel.Children.Add(Scroll(leagueList));

            Grid matchPanel = new Grid();
            Rows(matchPanel, GridLength.Auto, GridLength.Auto, Star(1));
            Grid.SetColumn(matchPanel, 1);
            body.Children.Add(matchPanel);
            UniformGrid row = new UniformGrid { Rows = 1, Columns = 7 };
            Row(matchPanel, row, 0);

            Grid banner = new Grid { Margin = new Thickness(1, 10, 1, 8), Background = Brush("#0D121D") };
            Row(matchPanel, banner, 1);

            StackPanel matchStrip = new StackPanel();
            ScrollViewer sc = Scroll(matchStrip);
            Border matchShelf = new HorizontalRailBorder {
                BorderBrush = Brush("#252C39"),
                Padding = new Thickness(8),
                Background = Brush("#B60A0E16")
            };
            matchShelf.Child = sc;
            Row(matchPanel, matchShelf, 2);
            // These dictionaries are filled below and shared with the board, so Render can find a
            // league's button, a day's button or a crest image by its key.
            var leagueButtons = new Dictionary<string, Button>();
            var dates = new Dictionary<DateTime, Button>();
            var emblems = new Dictionary<string, Image>();
            string state = "Loading schedule…";
            // The guide keeps its state in its closure class: Load reads the week and the crests,
            // Render marks the picked league and day and draws the banner and the matches.
            MatchBoard board = new MatchBoard { owner = this, ct = ct, leagueButtons = leagueButtons, dayButtons = dates, banner = banner, state = state, matches = matchStrip, scroll = sc, today = today, emblems = emblems };

            // GroupBy keeps the countries in the order they first appear in Leagues. The "Europe"
            // group gets no heading, so its leagues head the list without a caption.
            foreach (var g in MatchGuide.Leagues.GroupBy(l => l.Country)) {
                if (g.Key != "Europe") {
                    TextBlock heading = Caption(g.Key.ToUpperInvariant(), 14, "#87CA32", true);
                    heading.Margin = new Thickness(10, 9, 0, 4);
                    leagueList.Children.Add(heading);
                }
                foreach (var l in g) {
                    DockPanel content = new DockPanel();
                    Image emblem = new Image {
                        Width = 25,
                        Height = 25,
                        Margin = new Thickness(0, 0, 7, 0)
                    };
                    DockPanel.SetDock(emblem, Dock.Left);
                    content.Children.Add(emblem);
                    // Crests are keyed by league code; a repeated code keeps only the last image
                    // created for it.
                    emblems[l.Code] = emblem;
                    content.Children.Add(Caption(l.Name, 16, "#FFFFFF", false));
                    // A league click records the league, forces a fresh feed and rebuilds the
                    // current page, whose board then shows that league.
                    Button b = FeatureButton(l.Name, "SportButton", () => { matchLeague = l.Code; forceFeed = true; ShowHome(); }, content);
                    b.Height = 44; b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    leagueButtons[l.Code] = b; leagueList.Children.Add(b);
                }
            }
            // The day buttons cover firstDay through firstDay+6. date is declared inside the loop,
            // so each click handler captures its own day.
            for (int i = 0; i < 7; i++) {
                DateTime date = firstDay.AddDays(i);
                StackPanel buttonContent = new StackPanel();
                // Below 1000 px the short day name ("Mon") is used, otherwise the full one
                // ("Monday").
                buttonContent.Children.Add(Caption(date.ToString(home.ActualWidth < 1000 ? "ddd" : "dddd", CultureInfo.InvariantCulture), 14, "#FFFFFF", true));
                buttonContent.Children.Add(Caption(date.ToString("dd MMM", CultureInfo.InvariantCulture), 12, "#B7BCCC", false));
                // Picking a day only records it and rebuilds the page. Unlike a league click, it
                // does not force a fresh feed.
                Button b = FeatureButton(date.ToString("dddd dd MMM", CultureInfo.InvariantCulture), "SportButton", () => { matchDay = date; ShowHome(); }, buttonContent);
                b.Height = 56;
                dates[date] = b;
                row.Children.Add(b);
            }

            // Load runs unawaited, so the stage is shown straight away with the loading state.
            _ = board.Load();
            return stage;
        }

        /// <summary>
        /// Only the "boxoffice" page gets the cinema wall; every other feed page is drawn as the
        /// football guide.
        /// </summary>
        Grid FeedPage(Place pos, CancellationToken ct) {
            return pos.Page == "boxoffice" ? CinemaWallPage(pos, ct) : FootballGuide(ct);
        }

        Grid Detail(Place pos) {
            return CinemaDetailPage(pos);
        }

        /// <summary>
        /// Returns Selected when some profile has that Id, otherwise the Id of the first profile.
        /// </summary>
        string ActiveHomeId {
            get {
                return Profiles(false, false).Any(a => Txt(a, "Id") == Selected) ? Selected : Txt(Profiles(false, false).FirstOrDefault(), "Id");
            }
        }

        /// <summary>
        /// Works through the pending metadata queue while the origin folder is still current. Each
        /// pass takes a new linked request, stores it in filterMetadataRequest so only one runs at
        /// a time, and processes the queue on the thread pool. It calls changed when the queue's
        /// revision or deferred flag moved, then waits for the delay the queue returned.
        /// </summary>
        async Task ObserveFilterMetadata(Place origin, string folder, FilterFolderRows data, Func<Task> changed, CancellationToken life) {
            FilterMetadataQueue queue = data.Queue;
            // With no queue, no directory or nothing pending, the loop never starts.
            if (queue == null || data.Directory == null || queue.Pending == 0) return;
            // The loop stops when the page's life token, the maintenance token or the relay
            // traffic lifetime ends.
            CancellationToken[] routeTokens = { life, maintenanceLife.Token, RelayHost.TrafficLifetime };
            using var route = CancellationTokenSource.CreateLinkedTokenSource(routeTokens);
            CancellationToken ct = route.Token;
            string media = origin.Tab == "series" ? "Series" : "Movie";
            try {
                while (queue.Pending != 0 && Current(origin, folder)) {
                    // When details can't be read, another request holds the slot or the relay core
                    // reports itself disconnected, the loop retries after two seconds. A null core
                    // does not match the pattern and does not block.
                    if (!CanReadFilterDetails() || filterMetadataRequest != null || RelayHost.Core is { Connected: false }) { await Task.Delay(2000, ct); continue; }
                    using var request = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    filterMetadataRequest = request;
                    var guard = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
                    // Every second while processing, this guard cancels only the inner request if
                    // reading becomes disallowed or the core disconnects. The outer loop keeps
                    // running.
                    guard.Tick += (_, _) => { if (!CanReadFilterDetails() || RelayHost.Core is { Connected: false }) request.Cancel(); };
                    int revision = queue.Revision;
                    bool deferred = queue.Deferred;
                    TimeSpan wait;
                    try {
                        guard.Start();
                        wait = await Task.Run(() => queue.Process(300, (id, t) => data.Directory.Details(media == "Series" ? "series" : "movies", id, t, false, false), request.Token), request.Token);
                    } catch (OperationCanceledException) when (request.IsCancellationRequested && !ct.IsCancellationRequested) {
                        wait = TimeSpan.FromSeconds(2);
                    } finally {
                        guard.Stop();
                        // The slot is cleared only if it still holds this request, so a request
                        // stored later is not dropped.
                        if (ReferenceEquals(filterMetadataRequest, request)) filterMetadataRequest = null;
                    }
                    if (!Current(origin, folder)) return;
                    // Revision and deferred were read before processing, so changed runs only when
                    // this pass altered the queue.
                    if (queue.Revision != revision || deferred != queue.Deferred) await changed();
                    // An infinite wait from the queue ends the loop for good.
                    if (wait == Timeout.InfiniteTimeSpan) return;
                    // Long waits are capped at ten minutes: a 25-minute wait becomes 10 minutes,
                    // and then the loop checks the queue again.
                    await Task.Delay(wait > TimeSpan.FromMinutes(10) ? TimeSpan.FromMinutes(10) : wait, ct);
                }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            } catch (Exception ex) {
                Hook.Log("FILTER_METADATA " + SectionDirectory.Summary(ex));
            }
        }

        /// <summary>
        /// Available is called before the properties are read, so the snapshot reflects whatever
        /// that call updates.
        /// </summary>
        DesktopResources CurrentResources() {
            playbackPressure.Available();
            return new DesktopResources(playbackPressure.SampledAt, playbackPressure.CpuPercent, playbackPressure.WorkingSetMb, playbackPressure.MemoryLoad, playbackPressure.FreeMemoryMb, playbackPressure.MemoryPressure);
        }

        /// <summary>
        /// Adds one sample to the tune's freeze timeline. The timeline is bound to the current
        /// media and player, and stays interrupted while playback can't be measured. Samples are
        /// taken at most every two seconds and trace lines written at most every ten; each new
        /// freeze and its recovery are reported once.
        /// </summary>
        void SampleDesktopPlayback(TuneObservation t, Media media, MediaStats? stats, LibVLCSharp.Shared.MediaPlayer player, long now) {
            FreezeObservation capture = t.Freeze;
            capture.EvidenceKey = t.EvidenceKey;
            // When the media or player changes, the old binding is dropped. A new buffer watcher
            // is made only when both are present.
            if (!ReferenceEquals(capture.BoundMedia, media) || !ReferenceEquals(capture.BoundPlayer, player)) {
                capture.Unbind();
                if (media != null && player != null) {
                    capture.BoundMedia = media;
                    capture.BoundPlayer = player;
                    capture.Watcher = new VlcBufferWatcher(player);
                }
            }
            // Missing media, player or statistics interrupt the timeline instead of adding a
            // sample.
            if (media == null || player == null || !stats.HasValue) { capture.Timeline.Interrupt(); return; }
            VLCState state = player.State;
            // Samples are taken only while buffering or playing with at least one video output and
            // while the window's seeking fields aren't true. A null field passes, because "is not
            // true" accepts null.
            if (!((state == VLCState.Buffering || state == VLCState.Playing) && player.VoutCount != 0 &&
                Field(window, "_isSeeking") is not true && Field(window, "_isSeekingLiveTimeshift") is not true))
            {
                capture.Timeline.Interrupt();
                return;
            }
            // With the previous sample at 10000, a call at 11500 returns here, while a call at
            // 12100 samples and passes 10000 as readingStart. The watcher then checks for
            // buffering since that earlier sample.
            if (now - capture.SampleAt < 2000) return;
            long readingStart = capture.SampleAt;
            capture.SampleAt = now;
            RelayCore core = RelayHost.Core;
            DateTimeOffset? tuneStarted = core?.Metrics.Since;
            string route = RouteName(core);
            // When there is no core, the start time is null and adds nothing, so realPath ends
            // with a bare separator.
            string realPath = route + "|" + DirectNetworkScope.Current + "|" + tuneStarted?.UtcTicks;
            var values = stats.Value;
            long atMs = now; long timeMs = player.Time;
            ulong read = (uint)values.ReadBytes; int decoded = values.DecodedVideo;
            int displayed = values.DisplayedPictures; int corrupt = values.DemuxCorrupted;
            int discont = values.DemuxDiscontinuity;
            // A sample counts as buffering if the player is buffering now or the watcher saw
            // buffering since the previous sample.
            bool buffering = state == VLCState.Buffering || capture.Watcher?.During(readingStart) == true;
            VideoSample reading = new(atMs, timeMs, (long)read, decoded, displayed, corrupt, discont,
                buffering, route, realPath, CurrentResources());
            capture.Timeline.Add(reading);
            capture.ExportFinishedCaptures();
            // Bounded troubleshooting evidence: one line every ten seconds.
            if (capture.LoggedAt == 0 || now - capture.LoggedAt >= 10000) {
                capture.LoggedAt = now;
                TracePlaybackSample($"GALRETO-PLAYBACK-SAMPLE content={t.EvidenceKey} atMs={now} mediaTimeMs={reading.Time} route={route} state={state} readBytes={reading.Read} decoded={reading.Decoded} displayed={reading.Displayed} corrupt={reading.Corrupt} discontinuities={reading.Discontinuity} buffering={reading.Buffering}");
            }
            // Freezes are compared by reference: each new SampledFreeze object is traced once as a
            // stall, and its recovery is traced once when Recovered turns true.
            SampledFreeze current = capture.Timeline.Latest;
            if (current != null) {
                if (!ReferenceEquals(capture.ReportedFreeze, current)) {
                    capture.ReportedFreeze = current;
                    capture.ReportedRecovery = false;
                    TracePlaybackSample($"GALRETO-FREEZE content={t.EvidenceKey} event=display-stall approximate=true durationMs={current.Duration} route={route}");
                }
                if (current.Recovered && !capture.ReportedRecovery) {
                    capture.ReportedRecovery = true;
                    TracePlaybackSample($"GALRETO-FREEZE content={t.EvidenceKey} event=recovered approximate=true durationMs={current.Duration} route={route}");
                }
            }
        }

        /// <summary>
        /// Appends a timestamped line in round-trip "O" format to a telemetry log under
        /// LocalApplicationData, with all writers serialised by the shared lock. A file over 512
        /// KiB is moved to ".old", replacing any older copy, before the append. I/O and access
        /// errors are swallowed, so tracing never interrupts playback.
        /// </summary>
        static void TracePlaybackSample(string line) {
            try {
                lock (tuneLogLock) {
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALRETO Player", "logs", "playback-telemetry.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var info = new FileInfo(path);
                    if (info is { Exists: true, Length: > 512 * 1024 }) File.Move(path, path + ".old", true);
                    File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " " + line + Environment.NewLine);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        /// <summary>
        /// Yields report lines lazily, so resource figures are taken when the report enumerates
        /// them. The active tune's freeze timeline for the same account scope takes precedence and
        /// ends the list. Otherwise the last matching played entry from the past 30 minutes that
        /// has a freeze is used.
        /// </summary>
        IEnumerable<string> DesktopCheckingEvidence(string account) {
            yield return "Desktop at report time: " + CurrentResources().Describe() + ".";
            var activeTune = this.activeTune;
            if (activeTune != null && activeTune.EvidenceAccount == EvidenceAccountScope(account) && activeTune.Freeze.Timeline.Latest is SampledFreeze current) {
                yield return "Active playback was sampled separately from the playlist check.";
                foreach (string line in current.Report()) yield return line;
                yield break;
            }
            // LastOrDefault returns null when nothing matches; the property pattern rejects both
            // null and a missing freeze.
            if (playedEvidence.LastOrDefault(x => x.AccountScope == EvidenceAccountScope(account) && x.Freeze != null && DateTimeOffset.Now - x.Time <= TimeSpan.FromMinutes(30)) is { Freeze: not null } recent) {
                yield return "Earlier playback on this playlist, independently sampled at " + recent.Time.ToLocalTime().ToString("HH:mm:ss") + ".";
                foreach (string line in recent.Freeze.Report()) yield return line;
            }
        }

        /// <summary>
        /// Returns null when there is no data root (neither RelayHost.Original nor the environment
        /// variable), no account for the id, or no history scope. Otherwise the path is a
        /// history-art folder under the root, then a folder named from the id's hash and the scope,
        /// then the key's hash with ".img".
        /// </summary>
        string HistoryImageFile(string id, string key) {
            string root = RelayHost.Original ?? Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT");
            object account = Account(id);
            if (root == null || account == null) return null;
            string scope = HistoryScope(id);
            return scope == null ? null : System.IO.Path.Combine(root, "galreto-history-art", ProtectedRecent.Hash(id) + "-" + scope, ProtectedRecent.Hash(key) + ".img");
        }

        /// <summary>
        /// Records the logo address for a played item's history image and starts keeping it warm.
        /// The tile item's "Logo" is tried before tile.Logo, and nothing is recorded when both
        /// resolve to "".
        /// </summary>
        void RememberPlayedArt(string id, string key, Tile tile) {
            string file = HistoryImageFile(id, key);
            if (file == null) return;
            var account = ProviderFor(id);
            Uri server = account?.Item2.Server;
            string logo = Home.CatalogAddress(Txt(tile.Item, "Logo"), server, id);
            if (logo == "") logo = Home.CatalogAddress(tile.Logo, server, id);
            if (logo == "") return;
            // The map holds at most 128 entries. Adding a new file when it is full first removes
            // the first key the dictionary enumerates, while updating an existing file removes
            // nothing.
            if (playedArt.Count >= 128 && !playedArt.ContainsKey(file)) playedArt.Remove(playedArt.Keys.First());
            playedArt[file] = logo;
            Home.KeepWarmArt(logo, file);
        }

        /// <summary>
        /// Both calls pass null as MarkPath's second argument. A mark file at r/x/y/m gives
        /// r/x/&lt;history folder&gt;/m.
        /// </summary>
        string HistoryMarkPath(object account) {
            // The history mark goes in a "galreto-history" folder two levels above the mark file's
            // directory, keeping the same file name.
            return Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(MarkPath(account, null))), "galreto-history", Path.GetFileName(MarkPath(account, null)));
        }
    }
}
