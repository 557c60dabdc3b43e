/*
 * Builds settings and diagnostics views for playlist accounts. PlaylistFavorites gathers a
 * section's folder names, first from the window's channel list or the store's channel cache on a
 * worker thread, then from a plain catalog or the account's provider directory, and renders a
 * visibility toggle plus folder checkboxes. OrganizedChannelCache loads a cached channel list and
 * passes it through a library-organization method found by reflection. DeviceAccessPanel and
 * DiagnosticsPanel hold the controls of their pages, and their handlers stop touching the UI once
 * the page token is cancelled.
 */
using System.Collections;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Any cancellation, including one thrown during the background scan, ends silently through the
    /// OperationCanceledException handler; other failures show a read error with a retry row.
    /// </summary>
    private async Task PlaylistFavorites(Panel p, Place pos, TextBlock state, CancellationToken ct)
    {
        try
        {
            // Only the currently selected account reads the window's in-memory channels; other
            // accounts start from null and fall back to the stored cache.
            System.Collections.IEnumerable? raw = pos.Id == Selected ? Field(window, "_sourceChannels") as System.Collections.IEnumerable : null;
            object? store = Field(window, "_store");

            List<(string Group, string Url, string Name)> channels = await System.Threading.Tasks.Task.Run(() =>
            {
                System.Collections.IEnumerable? source = raw;
                // The cache is loaded whenever the in-memory source is null, an empty collection,
                // or an enumerable that is not an ICollection.
                if (source is not System.Collections.ICollection { Count: > 0 } && (bool)Call(store, "HasChannelCacheForAccount", pos.Id))
                    source = (System.Collections.IEnumerable)Call(store, "LoadChannelCache", pos.Id, null);

                var rows = new List<(string, string, string)>();
                if (source is not null)
                    foreach (object item in source)
                    {
                        // Checked per item so a long channel list stops promptly when the page is
                        // left.
                        ct.ThrowIfCancellationRequested();
                        // Keeps only channels whose media kind maps to this section's tab.
                        if (ToGroupSection(Txt(item, "MediaKind")) == pos.Tab)
                            rows.Add((LiveMap.GroupOf(item, Txt(item, "Group")), Txt(item, "Url"), Txt(item, "Name")));
                    }
                return rows;
            }, ct);

            // Seeds the folder list from the scanned groups, deduplicated case-insensitively with
            // the first spelling kept, so "News" then "news" leaves only "News".
            List<string> folders = [.. channels.Select(x => x.Group).Where(g => !LiveMap.Missing(g)).Distinct(StringComparer.OrdinalIgnoreCase)];
            // Checked before any catalog or network work is started.
            if (!FavoriteSourceAllowed(pos.Id))
            {
                state.Text = "This playlist is hidden or expired.";
                return;
            }
            // Resolve this account's own provider record every time.
            (SectionDirectory Directory, LiveLogin Provider)? provider = ProviderFor(pos.Id);
            // An exception here is swallowed only if the page is not cancelled, it is not a hard
            // refusal, and the scan already found folders; otherwise it reaches the outer handler.
            try
            {
                if (await RecoverPlain(pos.Id, ct) is System.Collections.IEnumerable indexed)
                {
                    // The filter accepts every entry, so the index covers the whole tab.
                    ExportSection section = await PlainCatalog.IndexFor(indexed, pos.Tab, provider?.Directory, (_, _) => true, false, ct, null);
                    if (section.Present)
                    {
                        // A present index replaces the scanned folders outright, even with an
                        // empty list.
                        folders = section.Index.Groups;
                        // A complete empty group list is an authoritative plain source, not a missing value.
                        if (section.Directory is { Count: > 0 } plainFolders)
                            folders = [.. plainFolders.Select(f => f.Name).Concat(folders).Distinct(StringComparer.OrdinalIgnoreCase)];
                    }
                    else if (provider is { } sourceProvider)
                    {
                        // Without a plain index, the provider's folders alone replace the scanned
                        // list. The branch below instead merges them with the scanned groups.
                        folders = [.. (await sourceProvider.Directory.Folders(pos.Tab, false, ct)).Select(c => c.Name).Distinct(StringComparer.OrdinalIgnoreCase)];
                    }
                }
                else if (provider is { } sourceProvider)
                {
                    // No bundled catalog exists yet for this account.
                    folders = [.. (await sourceProvider.Directory.Folders(pos.Tab, false, ct)).Select(c => c.Name).Concat(folders.Where(g => !LiveMap.Missing(g))).Distinct(StringComparer.OrdinalIgnoreCase)];
                }
            }
            catch (Exception x) when (!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(x) && folders.Count > 0)
            {
                // The live scan remains a useful fallback if remote discovery fails.
            }

            // Work is abandoned after the awaits if the page was cancelled meanwhile.
            if (ct.IsCancellationRequested) return;
            // Rechecked because the playlist can become hidden or expired while the awaits run.
            if (!FavoriteSourceAllowed(pos.Id))
            {
                state.Text = "This playlist is hidden or expired.";
                return;
            }
            // The panel is cleared only after loading succeeds, so earlier content stays visible
            // during the scan.
            p.Children.Clear();
            string favoriteGroupKey = GroupKey(pos.Id, pos.Tab);
            List<string> order = [.. FolderOrder(pos.Id, pos.Tab, folders)];

            // The toggle starts checked unless this account's hidden list contains the tab. Each
            // change goes through a new TabVisibility carrying the current token and status text.
            Toggle(p, L("Show this section on the playlist menu", "این بخش در منوی پلی‌لیست نمایش داده شود"),
                !options.Hidden.TryGetValue(pos.Id, out List<string>? hiddenSections) || !hiddenSections.Contains(pos.Tab),
                value => new TabVisibility { skin = this, pos = pos, ct = ct, state = state }.SetVisible(value));

            // The visibility toggle is added before this check, so a section with no folders can
            // still be hidden or shown.
            if (order.Count == 0)
            {
                Hint(p, L("No cached folders. Open this playlist section once to download its catalog.", "دسته‌ای ذخیره نشده است. ابتدا این بخش از پلی‌لیست را باز کنید تا فهرست دریافت شود."));
                return;
            }

            Hint(p, L("Checked folders are visible. Changes are saved immediately.", "دسته‌های علامت‌خورده نمایش داده می‌شوند. تغییرات بلافاصله ذخیره می‌شوند."));
            CategoryControls(p, favoriteGroupKey, order);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // The error and the retry row, which returns to the home view, appear only when the
            // page is still active.
            if (!ct.IsCancellationRequested)
            {
                state.Text = L("Could not read the saved catalog.", "فهرست ذخیره‌شده خوانده نشد.");
                SettingRow(p, L("Retry", "تلاش دوباره"), "›", ShowHome);
            }
        }
    }

    /// <summary>
    /// Returns null when the store reports no cache for the account, and the raw cached list when
    /// no matching Apply method exists.
    /// </summary>
    private static IEnumerable? OrganizedChannelCache(object store, string account, object? library, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A null result from the call is treated as "no cache".
        if (!((bool?)Call(store, "HasChannelCacheForAccount", account)).GetValueOrDefault()) return null;
        IEnumerable? channels = Call(store, "LoadChannelCache", account, null) as IEnumerable;
        // Apply must take three parameters, the second typed exactly as the library's runtime
        // type. With a null library no parameter type matches, so the unorganized list is
        // returned.
        MethodInfo? apply = store.GetType().Assembly.GetType("PrilaTra.Core.LibraryOrganization")?.GetMethods()
            .FirstOrDefault(m => m.Name == "Apply" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == library?.GetType());
        if (channels == null || apply == null) return channels;
        // Invoked with a null target, so Apply is called as a static method with the channels,
        // library and token.
        return (IEnumerable?)apply.Invoke(null, new object?[] { channels, library, ct });
    }

    /// <summary>
    /// Holds the device-access page controls and the state its button and event handlers share.
    /// </summary>
    private sealed class DeviceAccessPanel
    {
        public string mac;
        public Skin owner;
        public string account;
        public CancellationToken page;
        public TextBlock status;
        public TextBlock seen;
        public Button reload;
        public TextBlock result;

        public void CopyAddress()
        {
            Clipboard.SetText(mac);
            owner.Message("Device address copied.");
        }

        public void OpenLegal() => owner.LegalLink(account);

        public void ShowAccess()
        {
            if (page.IsCancellationRequested) return;
            DeviceAccessState? access = deviceAccess;
            // The label is computed for the current UTC time. With no access record the page shows
            // a waiting text and an empty "last verified" line.
            status.Text = access?.Label(DateTimeOffset.UtcNow) ?? "Awaiting verification";
            seen.Text = access != null ? "Last verified " + access.Verified.ToLocalTime().ToString("g") : "";
        }

        /// <summary>
        /// Runs as a click handler. A disabled button makes repeated clicks return early, so only
        /// one refresh runs at a time.
        /// </summary>
        public async void Reload(object sender, RoutedEventArgs e)
        {
            if (!reload.IsEnabled) return;
            reload.IsEnabled = false;
            result.Text = "Checking device status…";
            try
            {
                string message = await owner.RefreshDeviceAccess();
                if (!page.IsCancellationRequested) result.Text = message;
            }
            finally
            {
                // The button is re-enabled and the status redrawn even when the refresh throws,
                // but only while the page is still active.
                if (!page.IsCancellationRequested)
                {
                    reload.IsEnabled = true;
                    ShowAccess();
                }
            }
        }

        /// <summary>
        /// Unsubscribes ShowAccess so a closed page stops reacting to access changes.
        /// </summary>
        public void Detach() => deviceAccessChanged -= ShowAccess;
    }

    private sealed partial class DiagnosticsPanel
    {
        public Grid table;
        public Grid root;
        /// <summary>
        /// True once Show sees a finished result; this switches between the live table and the
        /// report and shrinks the faces.
        /// </summary>
        public bool final;
        public List<Grid> faces;
        public bool noMotion;
        public TextBlock title;
        public CancellationToken page;
        public PlaylistCheckResult? latest;
        public DiagnosticOrb orb;
        public bool busy;
        public List<TextBlock> values;
        public List<TextBlock> subtitles;
        public List<Ellipse> rings;
        public List<Ellipse> accents;
        public List<TextBlock> statusValues;
        public List<TextBlock> statusNotes;
        public ScrollViewer liveTable;
        public ReportView report;
        public Skin owner;
        public string id;
        public string scope;
        public Button retry;
        /// <summary>
        /// Last text written to the retry button, used to skip redundant restyling on each timer
        /// tick.
        /// </summary>
        public string? lastLabel;
        public DispatcherTimer tick;
        public RelayCore core;
        public RelayGateway gate;
        public TextBlock mode;
        public string network;
        public string m3;
        public object cfg;
        public string server;
        public string user;
        public string pass;
        public PlaylistCheckResult idle;
        public bool cached;

        /// <summary>
        /// Adds a wrapped, padded text cell at the given grid position of the live table and
        /// returns it through t.
        /// </summary>
        public void Cell(int row, int col, string name, int size, string color, bool bold, out TextBlock t)
        {
            t = RouteText(name, size, color, bold, false);
            t.Margin = new Thickness(7, 3, 7, 3);
            t.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(t, col);
            Grid.SetRow(t, row);
            table.Children.Add(t);
        }

        public void Resize(bool animate = false)
        {
            // Skipped until layout has given the root a real size.
            if (root.ActualWidth < 1 || root.ActualHeight < 1) return;
            // Face size is the smaller of a width share and a height bound. For 1000×600:
            // (1000−24)×0.76−48 = 693.76, divided by 6 gives 115.6; the height bound is 600×0.24 =
            // 144, so the size is 115.6.
            double size = Math.Min((Math.Max(1, (root.ActualWidth - 24) * (root.ActualWidth < 720 ? 0.98 : 0.76)) - 48) / 6, Math.Max(46, Math.Min(157, root.ActualHeight * 0.24)));
            // In the final view the faces shrink to 60% clamped to 66–84: 115.6×0.6 = 69.4.
            double faceSize = final ? Math.Min(size, Math.Clamp(size * 0.6, 66, 84)) : size;
            foreach (Grid face in faces)
            {
                double target = Math.Max(1, faceSize);
                double from = face.ActualWidth;
                // Running animations are removed first, because an active animation would override
                // the new local size.
                face.BeginAnimation(FrameworkElement.WidthProperty, null);
                face.BeginAnimation(FrameworkElement.HeightProperty, null);
                face.Width = face.Height = target;
                // Animates only when requested, motion is allowed, the face already had a width,
                // and the change exceeds one pixel. FillBehavior.Stop then leaves the local target
                // value in effect.
                if (animate && !noMotion && from > 0 && Math.Abs(from - target) > 1)
                {
                    var grow = new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(360)) { FillBehavior = FillBehavior.Stop };
                    face.BeginAnimation(FrameworkElement.WidthProperty, grow);
                    face.BeginAnimation(FrameworkElement.HeightProperty, grow);
                }
            }
            title.FontSize = root.ActualHeight < 400 ? 20 : 28;
        }

        public void Resized(object sender, SizeChangedEventArgs e) => Resize(false);

        public void Show(PlaylistCheckResult r)
        {
            if (page.IsCancellationRequested) return;
            latest = r;
            bool wasFinal = final;
            // The result counts as final once the sixth cell has a value other than "—" and the
            // summary is non-empty.
            final = r.Cells[5].Value != "—" && r.Summary != "";
            orb.Working(busy && !final);
            // An animated resize happens only when the final state flips.
            if (wasFinal != final) Resize(true);
            for (int i = 0; i < 6; i++)
            {
                DiagnosticCell cell = r.Cells[i];
                bool working = cell.Value is "Checking" or "Testing";
                values[i].Text = cell.Value switch
                {
                    "—" => "WAIT",
                    "Not measured" => "No rate",
                    "Unavailable" => "No data",
                    "Not tested" => "Skipped",
                    _ => cell.Value,
                };
                // The colour marks working cells, success values, HTTP or refusal failures, and
                // everything else.
                values[i].Foreground = Brush(working ? "#FFE8A7"
                    : cell.Value is "Received" or "Open" ? "#76E395"
                    : cell.Value.StartsWith("HTTP") || cell.Value is "Rejected" or "No reply" ? "#FF9A88"
                    : "#FFD978");
                // For the first cell an HTTP note keeps its first two words, so "HTTP 403
                // Forbidden by server" becomes "HTTP 403".
                string caption = i switch
                {
                    0 => cell.Note.StartsWith("HTTP") ? string.Join(" ", cell.Note.Split(' ', StringSplitOptions.None).Take(2)) : "SERVICE",
                    1 => "TCP PORT",
                    2 => "LIVE SOURCE",
                    3 => "MOVIE SOURCE",
                    4 => "SAMPLE RATE",
                    _ => "DIAGNOSIS",
                };
                subtitles[i].Text = working ? "CHECKING" : caption;
                faces[i].ToolTip = cell.Note;
                AutomationProperties.SetName(faces[i], PlaylistCheckResult.Labels[i] + ": " + cell.Value + " · " + cell.Note);
                rings[i].Stroke = Brush(working ? "#FFF0A4" : "#94702D");
                rings[i].StrokeThickness = working ? 3 : 1.3;
                Ellipse accent = accents[i];
                // The spin starts only when the accent first becomes visible, so repeated Show
                // calls do not restart it; clearing the animation stops it.
                if (working && accent.Visibility != Visibility.Visible)
                {
                    accent.Visibility = Visibility.Visible;
                    if (!noMotion)
                        ((RotateTransform)accent.RenderTransform).BeginAnimation(RotateTransform.AngleProperty,
                            new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900)) { RepeatBehavior = RepeatBehavior.Forever });
                }
                else if (!working && accent.Visibility == Visibility.Visible)
                {
                    accent.Visibility = Visibility.Hidden;
                    ((RotateTransform)accent.RenderTransform).BeginAnimation(RotateTransform.AngleProperty, null);
                }
                statusValues[i].Text = cell.Value;
                statusNotes[i].Text = cell.Note;
            }
            liveTable.Visibility = final ? Visibility.Collapsed : Visibility.Visible;
            report.View.Visibility = final ? Visibility.Visible : Visibility.Collapsed;
            if (final)
            {
                // The third argument is true only on the first transition to final.
                report.Set(r.Transcript(owner.DesktopCheckingEvidence(id)), r.Summary, !wasFinal);
                // Focus moves to the report only on that transition, and only when the page is
                // loaded and the window is active.
                if (!wasFinal && root.IsLoaded && owner.window.IsActive) report.Terminal.Focus();
            }
        }

        /// <summary>
        /// The next allowed run is the later of this id's diagnostic wait and the playlist scope's
        /// next time, which defaults when the scope has no entry.
        /// </summary>
        public DateTimeOffset NextRun()
            => Later(DiagWait(id), owner.nextPlaylist.GetValueOrDefault(scope));

        public void UpdateRetry()
        {
            if (page.IsCancellationRequested) return;
            // Remaining time is rounded up and floored at zero, so 2.1 seconds shows as 3.
            int seconds = Math.Max(0, (int)Math.Ceiling((NextRun() - DateTimeOffset.UtcNow).TotalSeconds));
            retry.IsEnabled = !busy && seconds == 0;
            // Busy wins, then the countdown. "RUN CHECK" appears while the diagnosis cell still
            // shows "—", and "TEST AGAIN" otherwise.
            string label = busy ? "CHECKING…" : seconds > 0 ? "TEST AGAIN IN " + seconds + "s" : latest?.Cells[5].Value == "—" ? "RUN CHECK" : "TEST AGAIN";
            // The enabled state is refreshed each tick, but text and styling change only with the
            // label.
            if (lastLabel != label)
            {
                retry.Content = label;
                retry.FontSize = 13;
                retry.Foreground = Brush(retry.IsEnabled ? "#FFE19C" : "#CFC7B8");
                lastLabel = label;
            }
        }

        public void Tick(object? sender, EventArgs e) => UpdateRetry();

        /// <summary>
        /// Stops the countdown timer and clears the owner's reference to this check.
        /// </summary>
        public void Stop()
        {
            tick.Stop();
            owner.refreshChecking = null;
        }

        public bool Playback() => owner.DiagnosticsPlayback();

        public void Wait(int secs) => SetWait(id, secs);

        public void Remember(Uri uri, PlaylistDiagnostics.Sample sample) => owner.RememberSample(scope, uri, sample, "");
    }
}
