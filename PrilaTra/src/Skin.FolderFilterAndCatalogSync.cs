/*
 * Builds a full-screen filter page for one folder and runs the background catalog upkeep that
 * keeps account catalogs current. On the page, a row of option buttons opens a modal chooser
 * sheet. A FilterPanel holds the draft rule and the genre set, while the local RedrawSelector
 * opens or closes the sheet from panel.selector. Catalog upkeep keeps per-account refresh clocks
 * keyed by an identity derived from account settings, caches them in memory and saves them as JSON
 * files. Background work is allowed only when no foreground reader, no playback and the budget
 * permit it. It is tracked in shared token-source fields so several paths can cancel it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls;

namespace PrilaTra;
sealed partial class Skin
{
 /// <summary>
 /// read and commit are handed to the panel, and open runs only when an activated result row has a
 /// resolved tile.
 /// </summary>
 private void ShowFolderFilter(Place origin, string folder, string label, CatalogRule original,
 Func<System.Threading.CancellationToken,System.Threading.Tasks.Task<FilterFolderRows>> read,
 Action<CatalogRule> commit, Action<Tile> open)
 {
  // The life token from the surface is shared with the results grid and the panel.
  Grid body=BeginSourceSurface(L("FILTER","فیلتر"),NameOf(origin.Id)+"   /   "+SectionLabel(origin.Tab)+"   /   "+label,
   out System.Threading.CancellationToken life);
  sourceSurface.Background=System.Windows.Media.Brushes.Black;
  // Rows from top: coverage caption, option buttons, preview summary, state line, then the results
  // grid taking the remaining height.
  Rows(body,System.Windows.GridLength.Auto,System.Windows.GridLength.Auto,System.Windows.GridLength.Auto,System.Windows.GridLength.Auto,Star(1));
  TextBlock coverage=Caption(L("Reading folder metadata…","در حال خواندن اطلاعات پوشه…"),13,"#BFBCC6");
  Row(body,coverage,0);
  var controls=new System.Windows.Controls.Primitives.UniformGrid{Rows=1,Columns=4,Margin=new System.Windows.Thickness(0,4,0,6)};
  Row(body,controls,1);
  var chooser=new System.Windows.Controls.WrapPanel{ItemHeight=42,HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch};
  var choices=new CatalogScrollViewer{Content=chooser,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Hidden,
   HorizontalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Disabled,PanningMode=System.Windows.Controls.PanningMode.VerticalOnly};
  // The overlay is focusable so RedrawSelector can move focus onto it, and Cycle navigation keeps
  // Tab and arrow keys inside the sheet.
  Grid modal=new Grid{Background=Brush("#B8000000"),Visibility=System.Windows.Visibility.Collapsed,Focusable=true};
  System.Windows.Automation.AutomationProperties.SetName(modal,"FilterSelectorOverlay");
  System.Windows.Input.KeyboardNavigation.SetTabNavigation(modal,System.Windows.Input.KeyboardNavigationMode.Cycle);
  System.Windows.Input.KeyboardNavigation.SetDirectionalNavigation(modal,System.Windows.Input.KeyboardNavigationMode.Cycle);
  Border sheet=new HorizontalRailBorder{Width=640,MaxHeight=500,Padding=new System.Windows.Thickness(17),
   Background=Brush("#10090D"),BorderBrush=Brush("#7A111A"),HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=System.Windows.VerticalAlignment.Center};
  Grid sheetBody=new Grid(); Rows(sheetBody,System.Windows.GridLength.Auto,Star(1),System.Windows.GridLength.Auto); sheet.Child=sheetBody; modal.Children.Add(sheet);
  TextBlock selectorTitle=Caption("",19,"#FFD76A",true);
  selectorTitle.Margin=new System.Windows.Thickness(3,0,3,10); Row(sheetBody,selectorTitle,0);
  Row(sheetBody,choices,1);
  System.Windows.Controls.Button done=CatalogButton("Done",null);
  done.MinHeight=38; done.Margin=new System.Windows.Thickness(0,10,0,0); Row(sheetBody,done,2);
  // The overlay goes on the outer surface rather than on body, so it stays usable while
  // RedrawSelector disables body; ZIndex 200 keeps it above the page.
  Grid outer=sourceSurface;
  System.Windows.Controls.Panel.SetZIndex(modal,200);
  outer.Children.Add(modal);
  // bodyWasEnabled holds body's enabled state from before the sheet opened, so closing restores
  // that state instead of forcing it on; selectorOwner is the button that gets focus back.
  bool bodyWasEnabled=true;
  System.Windows.Controls.Button selectorOwner=null;
  TextBlock state=Caption("",14,"#E3CDD5",false);
  state.Margin=new System.Windows.Thickness(2,3,2,4);Row(body,state,3);
  System.Windows.Automation.AutomationProperties.SetLiveSetting(state,System.Windows.Automation.AutomationLiveSetting.Polite);
  var results=new ResultsGrid(this,origin.Id,8,"Filtered titles",life,item => { if(item.Resolved!=null) open(item.Resolved); },false);
  Row(body,results,4);
  var summary=new System.Windows.Controls.DockPanel{Background=Brush("#10131A"),Margin=new System.Windows.Thickness(0,2,0,4),LastChildFill=true};
  var picture=new System.Windows.Controls.Image{Width=46,Stretch=System.Windows.Media.Stretch.Uniform,Margin=new System.Windows.Thickness(5,4,8,4)};
  System.Windows.Controls.DockPanel.SetDock(picture,System.Windows.Controls.Dock.Left);
  summary.Children.Add(picture);
  TextBlock detailTitle=null,meta=null,plot=null;
  var details=new System.Windows.Controls.StackPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center,Margin=new System.Windows.Thickness(3,2,6,2)};
  detailTitle=Caption("",16,"#FFF6FA",true); meta=Caption("",12,"#D8C9B9"); plot=Caption("",12,"#AAB3C0");
  foreach(var labelText in new[]{detailTitle,meta,plot}){labelText.TextTrimming=System.Windows.TextTrimming.CharacterEllipsis;
   labelText.TextWrapping=System.Windows.TextWrapping.NoWrap;details.Children.Add(labelText);}
  summary.Children.Add(details);
  Row(body,summary,2);
  // The summary stays collapsed until Highlight previews a tile.
  summary.Visibility=System.Windows.Visibility.Collapsed;
  System.Windows.Automation.AutomationProperties.SetName(detailTitle,"Filter result title");
  // The sheet height follows the body: body 400 gives 360, body 150 gives 110 raised to 160, and
  // body 700 gives 660 capped at 500.
  body.SizeChanged+=(s,a) => sheet.MaxHeight=Math.Max(160,Math.Min(500,a.NewSize.Height-40));
  // The draft always starts with Year cleared, Logo off and Sort limited to Newest or Oldest,
  // because the panel offers no control for year or logo and only those two sort values; it is
  // active, since APPLY commits it as the wall's rule.
  CatalogRule draft=(original.Active?original:new CatalogRule("",0,false,false,false,"Newest",5))
   with{Year=0,Logo=false,Active=true,Sort=original.Sort=="Oldest"?"Oldest":"Newest"};
  // Genres are split on the unit separator with empty pieces dropped, into a case-insensitive set,
  // so "Drama", an empty piece and "drama" leave one entry.
  System.Collections.Generic.HashSet<string> selected=draft.Genre.Split(new[]{'\u001F'},StringSplitOptions.RemoveEmptyEntries)
   .ToHashSet(StringComparer.OrdinalIgnoreCase);
  // The page keeps its state in the panel, which reads the folder, fills the chooser and applies
  // the draft.
  var panel=new FilterPanel{owner=this,origin=origin,folder=folder,label=label,life=life,read=read,commit=commit,coverage=coverage,state=state,results=results,
   summary=summary,detailTitle=detailTitle,meta=meta,plot=plot,picture=picture,chooser=chooser,draft=draft,selected=selected,applied=original.Active};
  // Highlighting a row with a tile previews it; any other row hides the summary.
  results.Highlight=(item,button) => { if(item?.Resolved is Tile tile) panel.Preview(tile,button); else summary.Visibility=System.Windows.Visibility.Collapsed; };
  System.Windows.Controls.Button genre=null,rating=null,sortButton=null;
  // Each option button names its selector on the panel, then redraws with focus so the sheet opens
  // on that list.
  genre=CatalogButton("GENRE",() => { panel.selector="genre"; RedrawSelector(true); });
  rating=CatalogButton("RATING",() => { panel.selector="rating"; RedrawSelector(true); });
  sortButton=CatalogButton("NEWEST",() => { panel.selector="sort"; RedrawSelector(true); });
  // APPLY starts the panel's apply without awaiting it.
  System.Windows.Controls.Button apply=CatalogButton("APPLY",() => _=panel.Apply(false));
  foreach(System.Windows.Controls.Button button in new[]{genre,rating,sortButton,apply})
  {button.Style=(System.Windows.Style)home.FindResource("ReferenceCategoryTab");
   button.Margin=new System.Windows.Thickness(3);button.MinHeight=42;button.FontSize=14;
   button.Padding=new System.Windows.Thickness(6,3,6,3);controls.Children.Add(button);}
  // Moving up from the first result focuses the first enabled option button; if none is enabled,
  // focus stays put.
  results.UpFromFirst=() => { foreach(System.Windows.UIElement option in controls.Children) if(option.IsEnabled){option.Focus();return;} };
  var options=new System.Windows.Controls.Button[]{genre,rating,sortButton,apply};
  // All options start disabled; the panel receives them next, and every redraw calls
  // UpdateOptions.
  foreach(var option in options) option.IsEnabled=false;
  panel.genre=genre;panel.rating=rating;panel.sortButton=sortButton;panel.options=options;
  // The panel closes its chooser after a rating or sort pick, on APPLY and from the sheet's Done,
  // Escape and backdrop; the overlay closes with it.
  panel.closed=() => RedrawSelector(true);
  // An empty panel.selector closes the sheet, and any other value opens it filled for that
  // selector; focus decides whether keyboard focus moves as well.
  void RedrawSelector(bool focus)
  {
   panel.UpdateOptions();
   if(panel.selector=="")
   {
    if(modal.Visibility==System.Windows.Visibility.Visible)
    {modal.Visibility=System.Windows.Visibility.Collapsed;body.IsEnabled=bodyWasEnabled;if(focus) selectorOwner?.Focus();}
    selectorOwner=null;
    return;
   }
   // The state is captured only on the first open, so switching lists while open does not record
   // the disabled state as the original.
   if(modal.Visibility!=System.Windows.Visibility.Visible) bodyWasEnabled=body.IsEnabled;
   body.IsEnabled=false;
   // Any selector other than genre or rating maps to the sort button.
   selectorOwner=panel.selector=="genre"?genre:panel.selector=="rating"?rating:sortButton;
   selectorTitle.Text=panel.selector.ToUpperInvariant();
   panel.FillChooser();
   choices.ScrollToTop();
   modal.Visibility=System.Windows.Visibility.Visible;
   if(focus) modal.Focus();
  }
  // Dismissal first closes an open chooser and reports true; with no chooser open it reports
  // false.
  sourceDismissChild=() => { if(panel.selector=="") return false; panel.CloseChooser(); return true; };
  done.Click+=(s,a)=>panel.CloseChooser();
  // Escape and Back are marked handled in the preview phase so they only close the chooser.
  modal.PreviewKeyDown+=(s,a)=>{if(a.Key==System.Windows.Input.Key.Escape||a.Key==System.Windows.Input.Key.Back){a.Handled=true;panel.CloseChooser();}};
  // Only clicks on the backdrop itself close the chooser; clicks inside the sheet have a different
  // source.
  modal.MouseDown+=(s,a)=>{if(ReferenceEquals(a.OriginalSource,modal))panel.CloseChooser();};
  sourceRefresh=() => _=panel.Load(true);
  WatchCatalogOverlay(() => {panel.CloseChooser();apply.Focus();},() => RedrawSelector(false));
  // Loading starts without being awaited, and the following redraw syncs the options without
  // taking focus.
  _=panel.Load(false);
  RedrawSelector(false);
 }
 /// <summary>
 /// Cancels only when the given account is the one currently syncing.
 /// </summary>
 private void CancelCatalogWork(string id){if(syncAccount==id)currentCatalogWork?.Cancel();}
 private void YieldCatalogToPlayer(){filterMetadataRequest?.Cancel();backgroundCatalogWork?.Cancel();}
 /// <summary>
 /// While foregroundReaders is above zero, ResourcesForCatalog is false, so detail reads and
 /// automatic runs hold off.
 /// </summary>
 private IDisposable PreferForegroundCatalog(){foregroundReaders++;filterMetadataRequest?.Cancel();automaticSection?.Cancel();
  return new CatalogPriority(this);}
 private bool CanReadFilterDetails()=>!maintenanceRunning&&ResourcesForCatalog()&&!maintenanceLife.IsCancellationRequested;
 /// <summary>
 /// A pending filter metadata request also blocks automatic runs.
 /// </summary>
 private bool CanRunAutomatic()=>filterMetadataRequest==null&&ResourcesForCatalog();
 private bool ResourcesForCatalog()=>foregroundReaders==0&&!CatalogPlaybackBusy()&&catalogBudget.Available();
 /// <summary>
 /// Finds a shared bootstrap start across the accounts' clocks and stamps it on every clock that
 /// has neither a full sync nor a bootstrap time; zero stamps nothing and is returned as is.
 /// </summary>
 private long ShareBootstrapWindow(List<string> ids,long now)
 {
  string[] keys=ids.Select(SyncIdentity).ToArray();
  long common=CatalogCoverage.BootstrapStart(keys.Select(Clock),now);
  if(common!=0) foreach(string key in keys){var item=Clock(key);
   if(item!=null && item.FullAt==0 && item.BootstrapAt==0) SaveClock(key,item with{BootstrapAt=common});}
  return common;
 }
 private string ClockPath(string key)=>System.IO.Path.Combine(BoxSource.ResolveRoot(),"galreto-refresh",key+".json");
 /// <summary>
 /// Clocks load lazily from disk once per key and are served from the cache afterwards.
 /// </summary>
 private CatalogCoverage Clock(string key){if(!coverage.TryGetValue(key,out var value)) coverage[key]=value=CatalogCoverage.Load(ClockPath(key));return value;}
 /// <summary>
 /// Saves to disk first, then replaces the cached value.
 /// </summary>
 private void SaveClock(string key,CatalogCoverage value){value.Save(ClockPath(key));coverage[key]=value;}
 /// <summary>
 /// Route identity, playlist URL, server, user name and password are serialized together, so a
 /// change to any of them gives PlaylistKey a different input and the account a different clock.
 /// </summary>
 private string SyncIdentity(string id)
 {
  var settings=Prop(Account(id),"Settings");string playlist=Txt(settings,"M3uUrl");
  return PlaylistKey(id,JsonSerializer.Serialize(new[]{StatusRoute(id).Identity,playlist,Txt(settings,"ServerUrl"),Txt(settings,"Username"),Txt(settings,"Password")}));
 }
 /// <summary>
 /// Non-hidden, non-sample profiles give distinct, non-empty ids, and the selected account is
 /// ordered first because true sorts above false.
 /// </summary>
 private List<string> SyncIds()=>Profiles(true,false).Where(a=>!options.HiddenProfiles.Contains(Txt(a,"Id"))
  && !Options.IsSample(Txt(a,"Name"),Txt(Prop(a,"Settings"),"M3uUrl"))).Select(a=>Txt(a,"Id")).Distinct().Where(id=>id!="")
  .OrderByDescending(id=>id==Selected).ToList();
 private void StartCatalogMaintenance()
 {
  // Maintenance never starts for an owned window or when the smoke variable is set.
  if(window.Owner!=null || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE"))) return;
  // The first tick comes after two seconds, and CatalogTick then stretches the interval to thirty.
  maintenanceTimer.Interval=TimeSpan.FromSeconds(2);
  maintenanceTimer.Tick+=CatalogTick;
  // A manual request carried over by resumeManual is restored once and then cleared.
  manualRequested=manualNotification=resumeManual;
  resumeManual=false;
  maintenanceTimer.Start();
 }
 private void StopCatalogMaintenance()
 {
  maintenanceTimer.Stop();maintenanceTimer.Tick-=CatalogTick;
  // A pending manual notification is carried over only when the unowned login window closes with a
  // true dialog result.
  if(login && window.Owner==null)
  {if(window.DialogResult==true && manualNotification) resumeManual=true;}
  maintenanceLife.Cancel();currentCatalogWork?.Cancel();
 }
 private void CatalogTick(object sender,EventArgs args){maintenanceTimer.Interval=TimeSpan.FromSeconds(30);RunCatalogMaintenance();}
 private void ManualCatalogMaintenance()
 {
  if(window.Owner!=null || maintenanceLife.IsCancellationRequested || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE"))) return;
  // Cancelling the filter metadata and automatic work lets the manual run start without waiting
  // for them.
  manualRequested=manualNotification=true;filterMetadataRequest?.Cancel();automaticSection?.Cancel();RunCatalogMaintenance();
 }
 /// <summary>
 /// Busy when a tune is active, read with Volatile across threads, or, outside login, when the
 /// native player reports playing.
 /// </summary>
 private bool CatalogPlaybackBusy()=>System.Threading.Volatile.Read(ref activeTune)!=null||(!login&&Prop(NativePlayer,"IsPlaying") is bool playing&&playing);
 /// <summary>
 /// Warms posters for the first eligible account and then returns: every path through the try ends
 /// the call, and skipped ids move on to the next.
 /// </summary>
 private async System.Threading.Tasks.Task WarmOnePlaylist(List<string> ids,System.Threading.CancellationToken lifetime)
 {
  foreach(string id in ids)
  {
   string key=SyncIdentity(id);
   CatalogCoverage item=Clock(key);
   // Skips accounts without a full sync, restricted ones, those whose poster pass is done, and
   // locked ones not unlocked; && binds before ||, so the lock test applies as a pair.
   if(item.FullAt==0||item.Restricted||item.PosterPass||options.Locked.Contains(id)&&!unlocked.Contains(id))continue;
   var visible=VisibilityFilter(id,false);
   var src=ProviderFor(id);
   var settings=Prop(Account(id),"Settings");
   // Plain playlists take logos from the current read rows, while other accounts need a provider.
   bool plain=Txt(settings,"M3uUrl")!=""&&!StalkerPortal.IsMarker(Txt(settings,"M3uUrl"));
   var rows=plain?Successful(CurrentRead(id)):null;
   if(plain && rows==null) continue; if(!plain && src==null) continue;
   using var work=System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lifetime,RelayHost.TrafficLifetime);
   // For a bootstrap 5 minutes old, warmAge is 300000 and the limit is 120 s; an age of 7 minutes
   // or more, or a negative age, gets 45 s.
   var warmFinish=work.Token;long warmAge=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-item.BootstrapAt;
   work.CancelAfter(TimeSpan.FromSeconds(warmAge>=0&&warmAge<420000 ? 120:45));
   // The shared fields let CancelCatalogWork, YieldCatalogToPlayer and the priority paths cancel
   // this run.
   backgroundCatalogWork=automaticSection=currentCatalogWork=work;syncAccount=id;
   var lost=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background){Interval=TimeSpan.FromSeconds(1)};
   // Each second this check cancels the run if automatic work is no longer allowed, the identity
   // changed or the account left the sync list.
   lost.Tick+=(_,__)=>{if(!CanRunAutomatic()||SyncIdentity(id)!=key||!SyncIds().Contains(id))work.Cancel();};
   lost.Start();
   // If the warm token ends the run, it returns quietly unless the caller's lifetime was
   // cancelled. Other faults are logged by type name only, and the finally clears the shared
   // fields.
   try
   {
    foreach(string kind in new[]{"movies","series"})
     if(SearchSection(id,kind))
     {
      string media=kind=="movies"?"Movie":"Series";
      // At most 12 distinct non-empty logos per kind come from visible rows, and cancellation is
      // checked on each row.
      List<string> logos=rows!=null
       ? await System.Threading.Tasks.Task.Run(() => rows.Cast<object>().Where(r => {warmFinish.ThrowIfCancellationRequested();return Txt(r,"MediaKind")==media && visible(media,LiveMap.GroupOf(r,Txt(r,"Group")));}).Select(r => Txt(r,"Logo")).Where(s => s!="").Distinct().Take(12).ToList(),warmFinish)
       : await System.Threading.Tasks.Task.Run(() => src.Value.Item1.FirstPosters(kind,g => visible(media,g),12,warmFinish),warmFinish);
      foreach(string logo in logos)
      {
       warmFinish.ThrowIfCancellationRequested();
       string art=Home.CatalogAddress(logo,src?.Item2.Server,id);
       if(art!="") await Home.LoadArt(null,art,warmFinish,null,360,null,true,false);
      }
     }
    warmFinish.ThrowIfCancellationRequested();
    // The clock is read again and PosterPass is saved only if the account's identity is still the
    // same key.
    if(SyncIdentity(id)==key)SaveClock(key,Clock(key) with{PosterPass=true});
    return;
   }
   catch(System.OperationCanceledException) when(warmFinish.IsCancellationRequested){lifetime.ThrowIfCancellationRequested();return;}
   catch(Exception fault){Hook.Log("CATALOG_POSTER_PREP "+fault.GetBaseException().GetType().Name);return;}
   finally{lost.Stop();backgroundCatalogWork=currentCatalogWork=automaticSection=null;syncAccount=null;}
  }
 }
 /// <summary>
 /// The result reports whether the account is restricted and whether anything changed; an
 /// unconfirmed status, an unusable playlist or an incomplete refresh throws IOException.
 /// </summary>
 private async System.Threading.Tasks.Task<(bool Restricted,bool Changed)> SyncProvider(string id,CatalogWork work,System.Threading.CancellationToken ct)
 {
  bool full=work==CatalogWork.Full;
  var settings=Prop(Account(id),"Settings");bool portal=StalkerPortal.IsMarker(Txt(settings,"M3uUrl"));
  bool plain=Txt(settings,"M3uUrl")!=""&&!portal;
  if(!portal)
  {
  // Maturity is treated as protected only for protected, ineligible accounts already known to be
  // restricted.
  var route=StatusRoute(id);bool protectedMaturity=route.Protected&&!route.Eligible&&KnownRestricted(id);
  CatalogAccessState maturity=await CatalogAccountGate.Read(route,full,home.CheckSyncStatus,ct,protectedMaturity);
  if(maturity==CatalogAccessState.Restricted)return(true,false);
  // The default state is tolerated only for plain playlists.
  if(maturity==CatalogAccessState.Unconfirmed||(maturity==default(CatalogAccessState)&&!plain))
   throw new System.IO.IOException("Account status unconfirmed");
  }
  if(plain)
  {
   // Plain playlists count as refreshed only if the current read job finished, has a result and is
   // not offline.
   var recovered=await RecoverPlain(id,ct,true,!full,ct,false);ct.ThrowIfCancellationRequested();
   var current=CurrentRead(id)?.Job;if(recovered==null||current==null||!current.IsCompletedSuccessfully
    ||current.Result==null||current.Result.Offline!=null)throw new System.IO.IOException("Playlist refresh unavailable");
   return(false,current.Result.Changed);
  }
  var sourcePair=ProviderFor(id);
  if(sourcePair==null)throw new System.IO.IOException("Catalog source unavailable");
  var source=sourcePair.Value;string active=trail.Now.Id==id?trail.Now.Tab:"";
  Exception incomplete=null;bool changed=false;
  // The current account's active tab is refreshed first, then the other kinds.
  foreach(string kind in new[]{"live","movies","series"}.OrderByDescending(kind=>kind==active))
  {
   ct.ThrowIfCancellationRequested();
   // Each refresh sees the change flag so far and the results are OR-ed. Other faults are kept
   // while the loop goes on, but cancellation and hard refusals propagate.
   try{bool value=changed;bool next=await System.Threading.Tasks.Task.Run(()=>source.Item1.Refresh(source.Item2,kind,ct,full,changed),ct);changed=value||next;}
   catch(Exception fault) when(!ct.IsCancellationRequested && !SectionDirectory.HardRefusal(fault)){incomplete=fault;}
  }
  // A partial refresh that changed something still drops the cached index and raises
  // catalogCommitted before it throws.
  if(incomplete!=null){ct.ThrowIfCancellationRequested();if(changed){if(id==indexId)index=null;catalogCommitted?.Invoke(id);}
   throw new System.IO.IOException("Catalog refresh incomplete",incomplete);}
  return(false,changed);
 }
}
