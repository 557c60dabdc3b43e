/*
 * Runs three pieces of the skin's source tooling: a catalog filter panel, an overlay for
 * inspecting a source, and a diagnostic run that writes reports. The filter panel's Load reads a
 * folder's rows through the read delegate and computes genre and year facets on the thread pool.
 * It then publishes coverage counts and re-runs Apply when a filter is already applied. Apply
 * queries the catalog with the draft rule, drops hidden items and shows the results with a
 * preview. The counters revision and preparation let late async results notice they are stale and
 * stop.
 */
using System;
using System.Runtime.CompilerServices;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Threading.Channels;
using System.Web;
using System.Xaml;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using PrilaTra.Core;
namespace PrilaTra;
sealed partial class Skin {
  private sealed partial class FilterPanel {
    internal async Task Apply(bool preserveFocus){
      if(rows==null)return;
      if(!preserveFocus)CloseChooser();
      // Each call bumps revision, so an older Apply still awaiting its query sees a mismatch and
      // discards its results; Load's failure path bumps it too.
      int run=++revision;
      CatalogRule rule=draft with{Genre=string.Join("\u001F",selected.Order(StringComparer.OrdinalIgnoreCase))};
      string order=owner.options.DisplayOrder;
      try{
        // The query runs off the UI thread with empty search text, so the rule alone decides the
        // matches.
        List<Tile> found=await Task.Run(() => CatalogQuery.Apply(rows,"",rule,order,origin.Tab,false,life),life);
        life.ThrowIfCancellationRequested();
        // After the await, results are dropped if a newer Apply started or the owner no longer
        // searches this account and section.
        if(run!=revision||!owner.SearchAccount(origin.Id)||!owner.SearchSection(origin.Id,origin.Tab))return;
        Func<string,string,bool> allowed=owner.VisibilityFilter(origin.Id,false);
        // Group visibility is checked under the "Series" kind on the series tab and "Movie" on any
        // other tab.
        found.RemoveAll(t => !owner.ContentVisible(origin.Id,t.Item,t.Group)||!allowed(origin.Tab=="series"?"Series":"Movie",t.Group));
        results.ActivationEnabled=true;
        applied=true;
        // The rule is committed only once the results are known to be current.
        commit(rule);
        if(found.Count==0)summary.Visibility=Visibility.Collapsed;
        results.Show(found.Select(t => new SearchListItem(t,t.SeriesKey!=""?t.Show:t.Name)).ToList(),preserveFocus,false);
        if(found.Count>0){
          // If keyboard focus is on a result button, that result stays previewed; otherwise the
          // first match is previewed.
          if(results.IsKeyboardFocusWithin&&Keyboard.FocusedElement is Button focused&&focused.Tag is SearchListItem item&&item.Link is Tile tile)Preview(tile,focused);
          else Preview(found[0],null);
        }
        // With zero matches the count gets the no-match note, e.g. "0 found · No titles match the
        // available metadata."
        state.Text=found.Count+" "+owner.L("found","نتیجه")+(found.Count==0?owner.L(" · No titles match the available metadata."," · عنوانی با اطلاعات موجود یافت نشد."):"");
      }catch(OperationCanceledException){
      }catch(Exception ex){
        // Cancellation is silent, and other errors are shown only while the panel's lifetime token
        // is live.
        if(!life.IsCancellationRequested)state.Text=SectionDirectory.Summary(ex);
      }
    }
    internal async Task Load(bool refresh){
      // preparation marks this read; any later Load makes every check against readId fail, so
      // stale data is never published.
      int readId=++preparation;
      using CancellationTokenSource reading=CancellationTokenSource.CreateLinkedTokenSource(life);
      // observation holds the linked source for this read; the finally block clears it only if no
      // newer read has replaced it.
      observation=reading;
      CancellationToken token=reading.Token;
      FilterFolderRows data=default;
      async Task Publish(bool initial){
        CatalogFacets found=await Task.Run(() => CatalogQuery.Facets(data.Titles,token),token);
        if(life.IsCancellationRequested||readId!=preparation)return;
        // Facets count as changed when genres or years differ in content or order from the
        // previous facets.
        bool changed=facets==null||!((ReadOnlySpan<string>)facets.Genres).SequenceEqual(found.Genres)||!((ReadOnlySpan<int>)facets.Years).SequenceEqual(found.Years);
        rows=data.Titles;
        facets=found;
        FilterMetadataQueue queue=data.Queue;
        string pending=queue==null||queue.Pending<=0?"":"   ·   "+(queue.Deferred?owner.L("Metadata waiting: ","اطلاعات در انتظار: "):owner.L("Metadata queued: ","اطلاعات در صف: "))+queue.Pending;
        coverage.Text=label+"   ·   "+rows.Count+" "+owner.L("titles","عنوان")+"   ·   "+owner.L("Genre unavailable: ","ژانر ناموجود: ")+facets.MissingGenre+"   ·   "+owner.L("Rating unavailable: ","امتیاز ناموجود: ")+facets.MissingRating+pending;
        foreach(Button option in options)option.IsEnabled=true;
        // An open chooser is rebuilt only on later publishes whose facets changed, and focus
        // returns to the option with the same automation name, else to the first option.
        if(selector!=""&&!initial&&changed){
          string previous=chooser.IsKeyboardFocusWithin&&Keyboard.FocusedElement is Button focused?AutomationProperties.GetName(focused):null;
          FillChooser();
          if(previous!=null){
            Button target=chooser.Children.OfType<Button>().FirstOrDefault(b => AutomationProperties.GetName(b)==previous)??chooser.Children.OfType<Button>().FirstOrDefault();
            target?.Focus();
          }
        }
        if(initial||!applied)state.Text=owner.L("Choose filters and press Apply.","فیلترها را انتخاب کنید و اعمال را بزنید.");
        if(initial){FillChooser();genre.Focus();}
        // An applied filter is re-run on the new rows, keeping focus on every publish except the
        // first.
        if(applied)await Apply(!initial);
      }
      try{
        try{
          data=await read(token);
          token.ThrowIfCancellationRequested();
          if(readId!=preparation)return;
          // A refresh publishes as non-initial, so the chooser is not refilled and focus does not
          // jump to the genre button.
          await Publish(!refresh);
          if(data.LoadMore!=null){
            FilterMetadataQueue queue=await data.LoadMore(token);
            token.ThrowIfCancellationRequested();
            if(readId!=preparation)return;
            // LoadMore is cleared after use so the second stage runs at most once per read.
            data=data with{Queue=queue,LoadMore=null};
            await Publish(false);
          }
          // While metadata is still pending, the owner observes it and republishes on each update
          // until the token is cancelled.
          if(!life.IsCancellationRequested&&readId==preparation&&data.Queue!=null&&data.Queue.Pending>0)
            await owner.ObserveFilterMetadata(origin,folder,data,() => Publish(false),token);
        }catch(OperationCanceledException){
        }catch(Exception ex){
          if(life.IsCancellationRequested||readId!=preparation)return;
          // Bumping revision and nulling rows makes any in-flight Apply stop and any new Apply
          // return early.
          revision++;
          rows=null;
          facets=null;
          results.Show(null,false,false);
          summary.Visibility=Visibility.Collapsed;
          foreach(Button option in options)option.IsEnabled=false;
          coverage.Text=owner.L("Folder unavailable: ","پوشه در دسترس نیست: ")+SectionDirectory.Summary(ex);
          // On a first load the status text becomes focusable and takes focus so the failure is
          // reachable by keyboard.
          if(!refresh){state.Focusable=true;state.Focus();}
        }
      }finally{
        if(observation==reading)observation=null;
      }
    }
    /// <summary>
    /// Applies a change and refreshes the options; when stay is set the chooser is rebuilt and
    /// focus returns to the option with the same automation name.
    /// </summary>
    void Choose(Action change,bool stay,string text){
      change();
      UpdateOptions();
      if(!stay){CloseChooser();return;}
      FillChooser();
      chooser.Children.OfType<Button>().FirstOrDefault(x => AutomationProperties.GetName(x)==text)?.Focus();
    }
  }
  /// <summary>
  /// Builds a predicate matching objects whose "Id" text equals id exactly.
  /// </summary>
  static Func<object,bool> HasId(string id){return a => Txt(a,"Id")==id;}
  private sealed class SourceOverlay {
    public Grid outer;
    public Skin owner;
    public CancellationTokenSource cancel;
    public CancellationTokenRegistration pageReg;
    public CancellationTokenRegistration selectionReg;
    public LivePane pane;
    public UIElement[] prior;
    public bool[] enabled;
    public UIElement saved;
    /// <summary>
    /// The guard makes Close run once: after the first run sourceSurface no longer points at this
    /// overlay's grid.
    /// </summary>
    internal void Close(){
      if(owner.sourceSurface!=outer)return;
      owner.sourceSurface=null;
      owner.sourceClose=owner.sourceRefresh=null;
      owner.sourceDismissChild=null;
      // Cancelling before unregistering and disposing stops pending work tied to this overlay.
      cancel.Cancel();
      pageReg.Unregister();
      selectionReg.Unregister();
      pane?.SetAnalysisSlot(null);
      owner.home.Deck.Children.Remove(outer);
      // prior and enabled are parallel arrays; SetCurrentValue restores each saved IsEnabled
      // without replacing bindings.
      for(int i=0;i<prior.Length;i++)prior[i].SetCurrentValue(UIElement.IsEnabledProperty,enabled[i]);
      cancel.Dispose();
      // Focus goes back to the saved element only if it is still visible and enabled.
      if(saved?.IsVisible==true&&saved.IsEnabled)saved.Focus();
    }
    internal void RequestClose(){
      // Close touches UI elements, so calls from other threads are queued to the window's
      // dispatcher.
      if(owner.window.Dispatcher.CheckAccess()){Close();return;}
      owner.window.Dispatcher.BeginInvoke(new Action(Close),Array.Empty<object>());
    }
  }
  private sealed class ViewportFit {
    public Grid viewport;
    public Grid dock;
    public SourceOverlay overlay;
    internal void OnSizeChanged(object sender,SizeChangedEventArgs e){
      // Height is the smaller of 45% of the overlay height and a 16:9 height for the dock width,
      // at least 1; e.g. 800 tall and 1280 wide gives min(360, 720) = 360.
      viewport.Height=Math.Max(1,Math.Min(overlay.outer.ActualHeight*0.45,dock.ActualWidth*9/16));
    }
  }
  private sealed partial class DiagnosticRun {
    public ReportView view;
    public CancellationToken token;
    public CancellationToken selection;
    public string caption;
    public Tile tile;
    public string route;
    public Skin owner;
    public string content;
    public bool busy;
    public string scope;
    public string account;
    public RelayCore core;
    public RelayCore.Readout initial;
    public RelayGateway gateway;
    public string url;
    public EpisodeTarget episode;
    public Button retry;
    public DiagnosticOrb orb;
    internal void FocusTerminal(object sender,RoutedEventArgs e){view.Terminal.Focus();}
    internal void Report(string summary,IEnumerable<string> readings,string limit,DateTimeOffset observed){
      // Reports from a cancelled run or a changed selection are dropped so they cannot overwrite a
      // newer view.
      if(token.IsCancellationRequested||selection.IsCancellationRequested)return;
      string text=DiagnosticTerminal.Report(new IEnumerable<string>[]{
        new[]{"Content: "+caption,"Type: "+KindOf(tile),"Route: "+route,"Observed: "+Time(observed)},
        readings.Append("Desktop at report time: "+owner.CurrentResources().Describe()+".").Concat(owner.HistoricalEvidence(content)).Concat(owner.Comparisons(content)),
        new[]{limit}});
      view.Set(text,summary,false);
    }
    internal void ShowSample(SourceObservation o,bool cached){
      PlaylistDiagnostics.Sample sample=o.Sample;
      string[] lines={
        cached?"Evidence: saved sample for this title and route":"Evidence: bounded source sample",
        "HTTP: "+(sample.Code!=0?sample.Code.ToString(CultureInfo.InvariantCulture):"No status received"),
        "Response headers: "+Duration(sample.HeadersMs),
        "First body byte: "+Duration(sample.FirstByteMs),
        "Requests: "+sample.Requests+" · timed body reads: "+sample.Reads,
        "Longest gap between reads: "+Duration(sample.LargestGapMs),
        "Evidence strength: "+sample.Strength,
        "Container: "+(sample.Container??"Not identified"),
        "Payload bytes: "+sample.Bytes.ToString("N0",CultureInfo.InvariantCulture),
        "Sample throughput: "+(sample.Rate is double rate?rate.ToString("0.0",CultureInfo.InvariantCulture)+" Mbps":"Not measured"),
        "Resolution: "+(sample.Dimensions??"Not measured"),
        "HLS declared bitrate: "+(sample.HlsDeclaredMbps is double declared?declared.ToString("0.00",CultureInfo.InvariantCulture)+" Mbps":"Not supplied"),
        "Sample: "+sample.Value+" · "+sample.Detail
      };
      // The limit line states what a byte sample cannot show.
      Report(sample.Outcome,lines.Concat(sample.Findings),"A byte sample does not verify video decoding or long-term playback speed.",o.At);
    }
    internal bool Current(){
      // A run is stale once cancelled, or when the diagnostic scope, the selected account or the
      // relay core differs from when it started.
      if(token.IsCancellationRequested||selection.IsCancellationRequested||scope!=owner.DiagnosticScope(account)||account!=owner.Selected||!ReferenceEquals(core,RelayHost.Core))return false;
      if(core==null)return true;
      // With a relay core, the run stays current only while connected, with a readout Since equal
      // to the initial one and a gateway set.
      return core.Connected&&core.Read().Since==initial?.Since&&gateway!=null;
    }
    /// <summary>
    /// A URL is allowed only for a current run, when PlaylistDiagnostics.Safe passes and, under a
    /// relay, the gateway reports no playback block.
    /// </summary>
    internal bool Allowed(Uri u){return Current()&&PlaylistDiagnostics.Safe(u)&&(core==null||gateway.PlaybackBlock(account,u.AbsoluteUri)==null);}
    internal void Wait(int seconds){SetWait(account,seconds);}
    /// <summary>
    /// The account is waiting while its stored wait time is later than now.
    /// </summary>
    internal bool Waiting(){return DiagWait(account)>DateTimeOffset.UtcNow;}
    internal void Retry(){CheckSource(true);}
    internal void OnRetry(object sender,RoutedEventArgs e){CheckSource(true);}
  }
}
