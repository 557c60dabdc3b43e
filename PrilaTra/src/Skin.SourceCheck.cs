/*
 * Nested helper classes of Skin: a source check for the selected title, a local issue-report form,
 * storage usage rows, canned catalogue JSON, and checks on the rendered title and detail views.
 * CheckSource runs a fixed chain of gates and returns at the first one that decides the result. It
 * reports from the live player session when that session shows the same title. Otherwise it reuses
 * a sample under five minutes old, or probes the source through PlaylistDiagnostics and stores the
 * new sample on owner. DetailLayout.Verify measures the detail view against the stage grid and
 * throws an Exception naming the first layout rule that fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace PrilaTra
{
internal sealed partial class Skin
{
    private sealed partial class DiagnosticRun
    {
        /// <summary>
        /// Every path ends in exactly one Report or ShowSample call; force only matters when a
        /// cached sample exists and no hold is active.
        /// </summary>
        public async Task CheckSource(bool force)
        {
            // A check already in flight, or a cancelled run, returns silently without reporting
            // anything.
            if (busy || token.IsCancellationRequested) return;
            // The run captured scope, account and core when it was created; if any of them no
            // longer matches owner's current state, the run reports this and stops.
            if (!string.Equals(scope, owner.DiagnosticScope(account), StringComparison.Ordinal) || account != owner.Selected || !ReferenceEquals(core, RelayHost.Core))
            {
                Report("The connection changed. Reopen Analysis to inspect the current route.", new[] { "No request sent." }, "Evidence: limited.", DateTimeOffset.Now);
                return;
            }
            TuneObservation active=owner.activeTune;
            // When the active tune carries the same evidence key and matches the tile, its live
            // counters are reported instead of opening a second request.
            if(active!=null && active.EvidenceKey==content && Matches(tile,active)){
                owner.ObserveTune(owner.NativePlayer);
                // Width and height stay zero unless a current picture was seen and the player is a
                // LibVLC MediaPlayer; a disposed player also leaves them zero, which prints "Not
                // measured".
                uint width=0,height=0;
                if(active.SeenCurrent && owner.NativePlayer is LibVLCSharp.Shared.MediaPlayer native){
                    try{native.Size(0,ref width,ref height);}catch(ObjectDisposedException){}
                }
                // Failure takes precedence over a first displayed frame, so a session that showed
                // video and then failed reports the failure.
                string result=active.Failed?"The selected player session reported a playback failure.":active.First?"The player displayed video for this title.":"No displayed video frame has been observed yet.";
                // Session age is TickCount64 milliseconds since Started divided by 1000 and
                // clamped at zero, so 12,500 ms prints "12 s". The freeze timeline's latest report
                // is appended, or a single fallback line when there is none.
                Report(result,new[]{
                    "Evidence: current player session",
                    "Decoded frames: "+active.Decoded,
                    "Displayed pictures: "+active.Displayed,
                    "Video resolution: "+(width>0&&height>0?width+" × "+height:"Not measured"),
                    "Session age: "+Math.Max(0L,(Environment.TickCount64-active.Started)/1000)+" s",
                    "HTTP / first byte / throughput: not measured in this session"
                }.Concat(active.Freeze.Timeline.Latest?.Report() ?? new[]{"No eligible displayed-picture stall has been measured in this session."}),"No second stream was opened. Counts describe this session only.",DateTimeOffset.Now);
                return;
            }
            // Only absolute URIs that Allowed accepts for the route are sampled; anything else ends
            // here without a request.
            if(!Uri.TryCreate(url,UriKind.Absolute,out Uri? uri) || !Allowed(uri)){
                Report("This title has no supported source on the selected route.",new[]{"No source request sent."},"Evidence: limited.",DateTimeOffset.Now);
                return;
            }
            // The cache key combines scope, the URI and the episode identity, with an empty
            // identity for movies, so each episode is cached separately.
            string key=SourceKey(scope,uri,episode?.Identity??"");
            // The hold time is the later of the account-wide diagnostic wait and this key's own
            // next-allowed time; a missing key contributes the default DateTimeOffset.
            DateTimeOffset until=Later(DiagWait(account),owner.nextSource.GetValueOrDefault(key));
            // DateTimeOffset compares instants, so the local and UTC offsets mixed here still
            // compare correctly.
            bool wait=until>DateTimeOffset.UtcNow;
            // A sample younger than five minutes is shown again unless force is set and no hold
            // applies. For example, a 3-minute-old sample with force and no hold is re-measured;
            // without force it is reused.
            if (owner.mediaResults.TryGetValue(key, out SourceObservation? previous) &&
                DateTimeOffset.Now - previous.At < TimeSpan.FromMinutes(5) && (!force || wait))
            {
                ShowSample(previous,true);
                return;
            }
            // A title already occupying the player blocks the probe, so playback is not disturbed.
            if (owner.DiagnosticsPlayback())
            {
                Report("Another title is using the player. No media request was sent.",new[]{"The selected title has no recent sample on this route."},"Existing playback continues.",DateTimeOffset.Now);
                return;
            }
            // The hold is checked only after the cache, so a fresh cached sample is still shown
            // during a hold.
            if (wait)
            {
                Report("A diagnostic request is on hold until "+until.ToLocalTime().ToString("T")+".",new[]{"No new measurement for this title."},"Provider limits and this title’s retry interval apply.",DateTimeOffset.Now);
                return;
            }
            // The network is read before the request so the stored comparison names the network
            // the sample started on.
            string network=ObservedNetwork();
            // The busy flag and the disabled retry button prevent a second concurrent check; both
            // are cleared in finally.
            busy=true;retry.IsEnabled=false;orb.Working(true);LocalRetry(owner.nextSource,key);
            try
            {
                Report("Reading a bounded sample for this title…",new[]{"Stage: requesting media on the selected connection"}, "Up to 4 MiB across three requests, with a nine-second sampling limit.",DateTimeOffset.Now);
                // Without a relay core the probe uses the Direct mode for both mode slots,
                // otherwise Local. Allowed, the playback test, Current and a wait setter are
                // passed so the probe can consult and update route and account limits.
                CheckTarget diagnostic=new(null,false,core!=null,route,"","",null,null,
                    core==null?PlaylistDiagnostics.Direct:PlaylistDiagnostics.Local,
                    core==null?PlaylistDiagnostics.Direct:PlaylistDiagnostics.Local,
                    Allowed,owner.DiagnosticsPlayback,Current,null,seconds=>SetWait(account,seconds),
                    null,null,null,()=>DiagWait(account)>DateTimeOffset.UtcNow,null,episode!=null);
                PlaylistDiagnostics.Sample sample=await PlaylistDiagnostics.Probe(
                    diagnostic,uri,token);
                // Either cancellation source after the await ends the run silently; finally still
                // clears busy.
                if (token.IsCancellationRequested || selection.IsCancellationRequested) return;
                // Current is asked again after the await; if the route moved during sampling, the
                // numbers are not stored against either route.
                if(!Current()){
                    Report("The route changed during this sample.",new[]{"Measurement discarded."},"No direct fallback was attempted.",DateTimeOffset.Now);
                    return;
                }
                // The sample is recorded as a comparison and remembered under the same key
                // components used for the cache lookup above.
                owner.RecordComparison(content,network,route,sample);
                owner.RememberSample(scope,uri,sample,episode?.Identity??"");
                // A new sample is shown with false, unlike the cached path, which passes true.
                ShowSample(new SourceObservation(DateTimeOffset.Now,sample),false);
            }
            catch (OperationCanceledException) { }
            catch(Exception)
            {
                // Any other failure becomes a generic unverified report; cancellation was caught
                // first and reports nothing.
                Report("The source check could not finish.",new[]{"No verified measurement."},"Evidence: limited.",DateTimeOffset.Now);
            }
            finally
            {
                // Busy is always cleared, but the spinner and retry button are restored only when
                // the run was not cancelled.
                busy=false;
                if (!token.IsCancellationRequested){orb.Working(false);retry.IsEnabled=true;}
            }
        }
    }

    /// <summary>
    /// Holds the controls of the issue form; fields lists the checkboxes whose Tag strings become
    /// the saved issue list.
    /// </summary>
    private sealed class IssueForm
    {
        public UniformGrid boxes;
        public Button save;
        public CheckBox[] fields;
        public TextBlock status;
        public Skin owner;
        public string account;
        public string title;
        public string kind;
        public string route;
        public TextBox notes;

        /// <summary>
        /// The choice text is stored both as the visible content and in Tag; SaveReport reads Tag
        /// back as a string.
        /// </summary>
        public CheckBox AddChoice(string r)
        {
            CheckBox b=new()
            {
                Content=new TextBlock
                {
                    Text=r,
                    Foreground=Brush("#F6F8FB"),
                    TextWrapping=TextWrapping.Wrap
                },
                MinHeight=34,
                Margin=new Thickness(2),
                Padding=new Thickness(6,3,6,3),
                VerticalContentAlignment=VerticalAlignment.Center,
                Foreground=Brush("#F6F8FB"),
                Background=Brush("#18212F"),
                Tag=r
            };
            // The accessible name repeats the text so screen readers announce the choice.
            AutomationProperties.SetName(b,r);boxes.Children.Add(b);return b;
        }

        /// <summary>
        /// Shared change handler: save stays enabled only while at least one box is checked.
        /// </summary>
        public void UpdateSave(object s, RoutedEventArgs e)
        {
            save.IsEnabled=fields.Any(x=>x.IsChecked==true);
            status.Text=save.IsEnabled?"Ready for local export.":"Choose at least one issue to save.";
        }

        public void SaveReport(object a, RoutedEventArgs b)
        {
            string[] selected=fields.Where(f=>f.IsChecked==true).Select(f=>(string)f.Tag).ToArray();
            // With nothing checked no dialog opens.
            if(selected.Length==0)return;
            SaveFileDialog dialog=new()
            {
                Title="Save issue report",
                Filter="Text report (*.txt)|*.txt",
                FileName="GALRETO-source-report.txt",
                AddExtension=true,
                DefaultExt=".txt"
            };
            // ShowDialog returns null or false when the dialog is dismissed; only true continues
            // to the write.
            if(dialog.ShowDialog(owner.window)!=true)return;
            try
            {
                // One line per field, joined with the platform newline; notes are trimmed, and
                // issues are joined with "; ".
                File.WriteAllText(dialog.FileName,string.Join(Environment.NewLine,
                    "GALRETO · Source issue report","Saved: "+DateTimeOffset.Now.ToString("O"),
                    "Playlist: "+owner.NameOf(account),"Title: "+title,"Type: "+kind,
                    "Route: "+route,"Issues: "+string.Join("; ",selected),
                    "Notes: "+notes.Text.Trim()));
                status.Text="Saved locally. No report was sent.";
            }
            catch(Exception ex)when(ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors are caught here; other exceptions propagate to the
                // caller.
                status.Text="Cannot save to this location.";
            }
        }

        /// <summary>
        /// Precondition: fields holds at least one checkbox, otherwise indexing throws.
        /// </summary>
        public void FocusFirst(object a, RoutedEventArgs b){fields[0].Focus();}
    }

    private sealed class StorageInfo
    {
        public Skin owner;
        public string root;
        public Func<string,long> sectionSize;
        public Func<string,long> artSize;

        /// <summary>
        /// epoch is Unix milliseconds; zero or negative yields the localized no-sync text, and any
        /// other value is formatted in local time with the short "g" pattern.
        /// </summary>
        public string SyncText(long epoch)
        {
            if(epoch<=0)return owner.L("No confirmed sync","همگام\u200Cسازی تأیید نشده");
            DateTimeOffset moment=DateTimeOffset.FromUnixTimeMilliseconds(epoch).ToLocalTime();
            return moment.ToString("g");
        }

        /// <summary>
        /// Both byte methods measure the folder under root; StorageRows installs them as the
        /// default size delegates.
        /// </summary>
        public long SectionBytes(string d){return TreeBytes(Path.Combine(root,d));}

        public long ArtBytes(string d){return TreeBytes(Path.Combine(root,d));}
    }

    private sealed class StorageRows
    {
        public Dictionary<string,string> publication;
        public long ram;
        public StorageInfo info;

        /// <summary>
        /// Adds one row per publication entry, then totals for catalog files, artwork on disk
        /// versus in memory, and temporary subtitles.
        /// </summary>
        public List<string> Build()
        {
            List<string> rows=new();
            foreach(KeyValuePair<string,string> publicationRow in publication)
            {
                FileInfo file=new(publicationRow.Value);
                // Any key other than "movies" or "series" is labelled Live.
                string label=publicationRow.Key=="movies"?info.owner.L("Movies","فیلم"):
                    publicationRow.Key=="series"?info.owner.L("Series","سریال"):info.owner.L("Live","زنده");
                // A missing file shows the no-publication text instead of a time.
                rows.Add(label+" · "+(file.Exists?file.LastWriteTime.ToString("g"):info.owner.L("No disk publication","نسخه\u200Cای روی دیسک ثبت نشده")));
            }
            // The null-coalescing assignment installs the default measurer once, so later builds
            // reuse it.
            long sections=new[]{"galreto-sections-v1","galreto-playlists","catalog"}.Sum(info.sectionSize??=info.SectionBytes);
            long art=new[]{"galreto-history-art",Path.Combine("galreto-feeds","art"),Path.Combine("galreto-feeds","catalog-art")}.Sum(info.artSize??=info.ArtBytes);
            rows.Add(info.owner.L("Catalog and native cache files","فایل\u200Cهای فهرست و کش بومی")+" · "+FriendlyBytes(sections));
            rows.Add(info.owner.L("Artwork on disk / in memory","تصاویر روی دیسک / در حافظه")+" · "+FriendlyBytes(art)+" / "+FriendlyBytes(ram));
            rows.Add(info.owner.L("Temporary subtitle files","فایل\u200Cهای موقت زیرنویس")+" · "+FriendlyBytes(TreeBytes(info.owner.captionTemp)));
            return rows;
        }
    }

    private sealed class FixtureSource
    {
        public bool revisedLive;
        public Skin owner;

        /// <summary>
        /// Returns canned JSON per action without I/O; an already-cancelled token throws before any
        /// result.
        /// </summary>
        public Task<string> Fetch(string action,string category,CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Series and movie info requests share the same fixture body.
            if(action=="get_series_info"||action=="get_vod_info")return Task.FromResult(
                "{\"info\":{\"genre\":\"Fixture genre\",\"rating\":\"7.5\"," +
                "\"release_date\":\"2024-02-03\",\"plot\":\"Focused fixture synopsis\"}}");
            // Actions ending in "categories" get two groups and get_series gets two shows; every
            // other action gets two streams, the second with archive flags. Only get_live_streams
            // for category "2" with revisedLive renames the second title, so a refresh can be
            // detected.
            return Task.FromResult(action.EndsWith("categories")?"[{\"category_id\":1,\"category_name\":\"First group\"},{\"category_id\":2,\"category_name\":\"Second group\"}]":
                action=="get_series"?"[{\"series_id\":1,\"category_id\":1,\"name\":\"First show\"},{\"series_id\":2,\"category_id\":2,\"name\":\"Second show\"}]":
                ("[{\"stream_id\":1,\"category_id\":1,\"name\":\"First title\"},{\"stream_id\":2,\"category_id\":2,\"name\":\"Second title\",\"tv_archive\":1,\"tv_archive_duration\":3}]").
                Replace("Second title",revisedLive&&action=="get_live_streams"&&category=="2"?"Refreshed live title":"Second title"));
        }
    }

    private sealed class TitleProbe
    {
        public string want;
        public FixtureSource source;

        /// <summary>
        /// True when a visible Tile button in the home deck carries the wanted accessible name.
        /// </summary>
        public bool Shown()=>WalkVisual(source.owner.home.Deck).OfType<Button>().Any(b=>b.Tag is Tile &&
            b.IsVisible&&AutomationProperties.GetName(b)==want);
    }

    private sealed class DetailLayout
    {
        public Grid stage;
        public string name;
        public Button[] buttons;
        public Skin owner;
        public Border cover;
        public TextBlock heading;
        public bool series;

        /// <summary>
        /// Maps the element's own rectangle into stage coordinates so all comparisons share one
        /// frame.
        /// </summary>
        public Rect Bounds(FrameworkElement element)
        {
            return element.TransformToAncestor(stage).TransformBounds(new Rect(element.RenderSize));
        }

        public bool Named(TextBlock t)=>t.Text==name;

        /// <summary>
        /// Hit-tests the element's centre; it counts as reachable if the hit is the element itself
        /// or one of its descendants.
        /// </summary>
        public bool Reachable(FrameworkElement target){
            DependencyObject? hit=stage.InputHitTest(target.TranslatePoint(
                new Point(target.ActualWidth/2,target.ActualHeight/2),stage)) as DependencyObject;
            return ReferenceEquals(hit,target)||(hit!=null&&target.IsAncestorOf(hit));
        }

        /// <summary>
        /// The scroll viewer containing the first action is reset to the top and layout is forced,
        /// so the measured bounds reflect the current arrangement.
        /// </summary>
        public void Verify()
        {
            Logical(stage).OfType<ScrollViewer>().FirstOrDefault(s=>s.IsAncestorOf(buttons[0]))?.ScrollToTop();
            owner.window.UpdateLayout();
            Rect poster=Bounds(cover),title=Bounds(heading);
            Rect visual=poster;
            if(!series){
                Grid backdrop=Logical(stage).OfType<Grid>().Single(g=>AutomationProperties.GetName(g)=="Movie backdrop and actions");
                Image cinema=backdrop.Children.OfType<Image>().Single();
                // Movie artwork must use Uniform stretch and end no more than one unit below the
                // first action's top.
                if(cinema.Stretch!=Stretch.Uniform||Bounds(cinema).Bottom>Bounds(buttons[0]).Top+1)
                    throw new Exception("The complete movie artwork must fit above its actions");
                Rect area=Bounds(backdrop);
                // The backdrop must be at least 200 by 44, with the title ending above it.
                if(area.Width<200||area.Height<44||title.Bottom>area.Top+1||heading.TextTrimming!=TextTrimming.CharacterEllipsis)
                    throw new Exception("Movie metadata must be bounded above its responsive backdrop");
                TextBlock synopsis=Logical(stage).OfType<TextBlock>().Single(
                    t=>AutomationProperties.GetName(t)=="Movie synopsis");
                Rect summary=Bounds(synopsis);
                if(synopsis.ActualHeight<21||summary.Bottom>area.Top+1||
                    summary.Top<title.Bottom||synopsis.TextTrimming!=TextTrimming.CharacterEllipsis)
                    throw new Exception("Movie synopsis must remain readable and bounded inside the black header, including compact windows");
                // Walks visual parents up to the first Border around the heading; only its RGB is
                // checked, not alpha.
                DependencyObject? ancestor=heading;
                while(ancestor!=null&&ancestor is not Border)ancestor=VisualTreeHelper.GetParent(ancestor);
                if(ancestor is not Border heroBorder||heroBorder.Background is not SolidColorBrush hero||
                    hero.Color.R!=0||hero.Color.G!=0||hero.Color.B!=0)
                    throw new Exception("Movie metadata header must stay black");
                // Each action must sit inside the backdrop within 20 units of its bottom, start at
                // or right of the previous one's right edge, and share its top within one unit.
                Rect? lastAction=null;
                foreach(Button b in buttons){
                    Rect r=Bounds(b);
                    if(r.Height<34||r.Width<60||r.Left<area.Left-1||r.Right>area.Right+1||r.Top<area.Top-1||r.Bottom>area.Bottom+1||area.Bottom-r.Bottom>20)
                        throw new Exception("Movie action must overlay the bottom of the backdrop: "+AutomationProperties.GetName(b));
                    if(lastAction is Rect previous&&(r.Left<previous.Right-1||Math.Abs(r.Top-previous.Top)>1))
                        throw new Exception("Movie actions must share a non-overlapping row");
                    lastAction=r;
                }
                if(cover.IsVisible&&(poster.Left<area.Left-1||poster.Top<area.Top-1||poster.Right>area.Right+1||poster.Bottom>Bounds(buttons[0]).Top+1))
                    throw new Exception("Movie poster overlaps the action row or leaves its art surface");
            }
            if(series){
                // The series title must start right of the poster and no more than 55 units below
                // the poster's top.
                if(poster.Width<90||poster.Height<90||title.Left<poster.Right||title.Top>poster.Top+55)
                    throw new Exception("Series poster/title alignment");
                foreach(Button button in buttons){
                    Rect action=Bounds(button);
                    // visual starts as the poster, so each action must be aligned to the poster's
                    // edges and start 0 to 8 units below the previous element's bottom.
                    if(Math.Abs(action.Left-poster.Left)>1||Math.Abs(action.Right-poster.Right)>1||action.Height<34||action.Top<visual.Bottom-1||action.Top>visual.Bottom+8)
                        throw new Exception("Series action must remain below the poster: "+AutomationProperties.GetName(button));
                    visual=action;
                }
                ListBox seasons=FindList("Seasons"),episodes=FindList("Episodes");
                Rect seasonArea=Bounds(seasons),episodeArea=Bounds(episodes);
                // Seasons must sit left of episodes, both below the title and right of the poster,
                // and fit inside the stage.
                if(seasonArea.Left<poster.Right||seasonArea.Left<title.Left-12||
                    seasonArea.Top<title.Bottom||episodeArea.Top<title.Bottom||
                    seasonArea.Right>episodeArea.Left+.5||seasonArea.Width<72||
                    episodeArea.Width<110||Math.Min(seasonArea.Height,episodeArea.Height)<42||
                    seasonArea.Bottom>stage.ActualHeight+1||episodeArea.Right>stage.ActualWidth+1)
                    throw new Exception("Season and episode lists must occupy separate visible columns below the title on the right.");
                foreach((ListBox list,string label) in new[]{(seasons,"SEASONS"),(episodes,"EPISODES")}){
                    Rect listArea=Bounds(list),labelArea=Bounds(Logical(stage).OfType<TextBlock>().Single(t=>t.Text==label));
                    if(labelArea.Left<listArea.Left-1||labelArea.Left>=listArea.Right||labelArea.Bottom>listArea.Top+1)
                        throw new Exception("List heading is outside its column: "+label);
                    // The selected row's container must exist and be hit-testable at its centre.
                    ListBoxItem? selectedItem=(ListBoxItem?)list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem);
                    if(selectedItem==null||!Reachable(selectedItem))
                        throw new Exception("Selected list row is covered or outside viewport: "+label);
                }
                // Send is called with each list, an arrow key and the list on the other side.
                Send(seasons,Key.Right,episodes);
                Send(episodes,Key.Left,seasons);
            }
            // Every action is scrolled into view and must then be hit-testable.
            foreach(Button b in buttons){
                b.BringIntoView();
                owner.window.UpdateLayout();
                if(!Reachable(b))throw new Exception("Detail action cannot be reached inside its viewport: "+b.Content);
            }
        }

        /// <summary>
        /// Single throws unless exactly one ListBox carries the given accessible name.
        /// </summary>
        public ListBox FindList(string label)
        {
            return Logical(stage).OfType<ListBox>().Single(x=>AutomationProperties.GetName(x)==label);
        }
    }

    private sealed partial class VodResumePrompt
    {
        /// <summary>
        /// State of the resume prompt for an on-demand title: the overlay grids, per-button enabled
        /// flags, the element shown before the prompt, and the account, place, tile, recent stamp
        /// and position it resumes.
        /// </summary>
        public bool pending;
        public Skin owner;
        public CancellationTokenRegistration registration;
        public Grid shade;
        public Grid body;
        public bool[] enabled;
        public Grid deck;
        public UIElement prior;
        public WrapPanel buttons;
        public string account;
        public Place where;
        public Tile tile;
        public ProtectedRecent stamp;
        public long position;
    }
}
}
