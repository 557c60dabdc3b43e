/*
 * Drives an end-to-end smoke run of the skin's UI against fixture media, configured through
 * environment variables for the result file, data root and fixtures. After an isolation check it
 * sets up a fixture and test playlist when none is active. It then either runs navigation
 * acceptance alone or walks Live, Movie and Series in turn. Each run opens a tile, starts
 * playback, polls the tuner's active media for decoded and displayed frames, checks layout and
 * player state, and backs out to the playlist hub, with favorites checked last. Both outcomes
 * write the result file, dispose the fixture and close the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace PrilaTra {
sealed partial class Skin {
 /// <summary>
 /// Being async void, nothing awaits this method, so the outer catch must report every failure and
 /// close the window itself.
 /// </summary>
 async void RunPlaybackSmoke() {
  string resultPath;
  try {
   // Without a result path there is nowhere to report, so the run drops into the catch, which
   // finds no path and only logs.
   resultPath=Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE_RESULT")??throw new InvalidOperationException("Test result");
   string dataRoot=Path.GetFullPath(Environment.GetEnvironmentVariable("GALRETO_DATA_ROOT")??"");string qaRoot=Path.GetDirectoryName(Path.GetFullPath(resultPath));
   // Isolation guard. The result file must sit in a "GalretoSkinTest-" folder under the temp path,
   // and the data root must be exactly that folder's "profile" subfolder. Otherwise the run stops
   // before it adds a playlist or touches any profile.
   if(!qaRoot.StartsWith(Path.GetTempPath(),StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(qaRoot).StartsWith("GalretoSkinTest-")||!dataRoot.Equals(Path.Combine(qaRoot,"profile"),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Isolation");
   // Setup runs only when no fixture is active. The first TextBox in the deck is taken as the
   // playlist name, and the URL field is found by its automation name. The profile is then looked
   // up by name, and Single fails if it is missing or saved twice.
   if(pattern==null){pattern=new(Environment.GetEnvironmentVariable("GALRETO_SKIN_FIXTURES")??throw new InvalidOperationException("Fixtures"));
    Click(home.FooterSettings);Click(NamedButton("Add playlist"));window.UpdateLayout();Logical(home.Deck).OfType<TextBox>().ToArray()[0].Text="GALRETO test";Logical(home.Deck).OfType<TextBox>().First(t=>AutomationProperties.GetName(t)=="Playlist URL").Text=pattern.Base+"/catalog.m3u";Click(NamedButton("Save playlist"));var h=Profiles(false,false).Single(a=>Txt(a,"Name")=="GALRETO test");
    Click(home.FooterBack);
    // The account button is matched by a Tag equal to the saved profile Id, then LIVE TV is
    // opened, which the Live run below relies on.
    string id=Txt(h,"Id");Click(home.Accounts.Children.OfType<Button>().Single(b=>Equals(b.Tag,id)));Click(NamedButton("LIVE TV"));}
   var report=new List<string>();
   // In navigation mode only the acceptance check runs, and the report is written without any
   // playback checks.
   if(Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE")== "navigation"){
    await CheckNavigationAcceptance(WaitForTile,line=>report.Add(line));
    File.WriteAllText(resultPath,"PASS\n"+string.Join("\n",report));pattern.Dispose();pattern=null;window.Close();
    return;}
   // Each tuple is tile name, kind and section button. Live skips its click because setup has
   // already opened LIVE TV, while later kinds start from the playlist hub left by the previous
   // run.
   foreach(var run in new[]{("Pattern Live","Live","LIVE TV"),("Pattern Movie","Movie","MOVIES"),("Pattern S01E01","Series","SERIES")}){string name=run.Item1,e=run.Item2;
    if(e!="Live")Click(NamedButton(run.Item3));Button tileButton=await WaitForTile(name);
    if(e=="Live"){
     // Each Live check can rebuild the tiles, so the button is looked up again after every step
     // instead of reusing the old reference.
     CheckLiveWheel();tileButton=await WaitForTile(name);await CheckLiveList(tileButton);tileButton=await WaitForTile(name);
    }
    else if(e=="Movie"||e=="Series"){
     // Opening a poster must only show detail: the check fails on the wrong page, an active player
     // route, a missing home view or a tune in progress.
     await CatalogUiChecks(e);tileButton=await WaitForTile(name);Click(tileButton);if(trail.Now.Page!=(e=="Series"?"series-detail":"movie-detail")||fromPlayer||!onHome||activeTune!=null)throw new("Opening a VOD poster must show detail without tuning");
     if(!NamedButton("AI Analysis").IsVisible||!NamedButton("Report").IsVisible||Logical(home.Deck).OfType<Button>().Any(b=>AutomationProperties.GetName(b)=="More"))throw new("Missing detail options");
     // For Movie the target becomes the Play button once a favorite is saved, and for Series the
     // episode helper returns the button to start. Either way its Tag is then read as a Tile.
     if(e=="Movie"){CheckVodGeometry(false);await CheckVodAnalysis();Click(NamedButton("Add favorite"));Click(NamedButton("New Folder 2"));if(!NamedButton("Manage favorite").IsVisible)throw new("Movie favorite was not saved");tileButton=NamedButton("Play");}
     else{tileButton=await CheckSelectedEpisodeAnalysis();CheckVodGeometry(true);report.Add("Analysis: S02E03 HTTP target, stale S02E02 dismissed, Back restores focus, no playback on row click.");}
     report.Add(e+": 6×2 wall, folder/search/filter, mouse wheel pages, detail opens without playback; explicit play action");
    }
    // The tile's Id and Name are compared below with the tuner's active request, so the frame
    // counts belong to this item.
    var tileItem=((Tile)tileButton.Tag).Item;
    var idle=window.FindName("IdleBackground") as Grid;Image nativeBg=idle==null?null:Logical(idle).OfType<Image>().FirstOrDefault();
    // Fails if the idle grid is missing or its first image still comes from home-z.png.
    if(idle==null||nativeBg?.Source?.ToString()?.Contains("home-z.png")==true)throw new("Stock idle logo still visible");
    if(playSwitch==null||ToolTipService.GetIsEnabled(playSwitch)||playSwitch.ToolTip!=null||playSwitch.FocusVisualStyle!=null)throw new("Native white hover/focus still enabled");
    ProofImage("catalog-"+e,false);
    // Live starts the embedded preview with one click, while VOD goes through the fixture start
    // helper and must end on the player route.
    if(e=="Live"){Click(tileButton); //first selection fills the right preview
    }else{await StartVodFixture(tileButton,e);}
    if(e=="Live"){
     if(!onHome||fromPlayer||browserVideo?.IsPlaying((Tile)tileButton.Tag)!=true||NativeVideoFullscreen)throw new("First Live selection did not start the embedded preview.");
    }
    else if(!fromPlayer){throw new("Player route "+e);}
    long decoded=0,displayed=0;
    // With no _gate object on the tuner the run fails at once instead of polling for the full
    // timeout.
    var tunerField=Field(window,"_tuner");object gate=Field(tunerField,"_gate")??throw new InvalidOperationException("No active playback session");
    var selected=Selected;
    // Post-init activity proves the requested stream, not the loading logo or
    // another request, is actually reaching the native output path.
    for(int i=0;i<270;i++){await Task.Delay(150);
     lock(gate){object req=Field(tunerField,"_activeRequest");
      if(Txt(req,"AccountId")==selected&&Txt(req,"ChannelId")==Txt(tileItem,"Id")&&Txt(req,"ChannelName")==Txt(tileItem,"Name")&&Field(tunerField,"_activeMedia") is Media media){try{var stats=media.Statistics;decoded=stats.DecodedVideo;displayed=stats.DisplayedPictures;}catch(ObjectDisposedException){}}
      if(decoded>=3&&displayed>=3)break;}
    }
    // Both counters must reach 3, so decoded=5 with displayed=2 still fails.
    if(decoded<3||displayed<3)throw new InvalidOperationException(e+" produced no confirmed video: decoded="+decoded+" displayed="+displayed);
    // Series waits up to 55 × 80 ms, about 4.4 seconds, for native Time to reach 5000, and
    // anything lower counts as a missed resume offset.
    if(e=="Series"){for(int i=0;i<55&&Convert.ToInt64(Prop(NativePlayer,"Time"))<5000;i++)await Task.Delay(80);
     if(Convert.ToInt64(Prop(NativePlayer,"Time"))<5000)throw new("Native player did not apply the chosen resume offset.");}
    object activeVlc=null,drawable=null;Tile tuned=null;IEnumerable sourceItems=null;LiveChannelList channelList0=null;
    if(e=="Live"){var deck=Logical(home.Deck).OfType<Grid>().Single(g=>AutomationProperties.GetName(g)=="Live video viewport");var host=(FrameworkElement)window.FindName("VideoViewHost");
     var hostInDeck=deck.TranslatePoint(new Point(0,0),root);var hostInWindow=host.TranslatePoint(new Point(0,0),root);var folderList=Logical(home.Deck).OfType<ListBox>().Single(x=>AutomationProperties.GetName(x)=="Folders");var dirEdge=folderList.TranslatePoint(new Point(folderList.ActualWidth,0),root).X;double tileLeft=tileButton.TranslatePoint(new Point(0,0),root).X;
     // Viewport and VideoViewHost are mapped into root coordinates and must agree within 2 pixels
     // in position and size. The viewport must also lie right of the folder list and tile, start
     // past 31% of root width and be at least 250 wide.
     if(dirEdge>tileLeft+2||tileLeft+tileButton.ActualWidth>hostInDeck.X||hostInDeck.X<root.ActualWidth*.31||deck.ActualWidth<250||!host.IsVisible||Math.Abs(hostInDeck.X-hostInWindow.X)>2||Math.Abs(hostInDeck.Y-hostInWindow.Y)>2||Math.Abs(deck.ActualWidth-host.ActualWidth)>2||Math.Abs(deck.ActualHeight-host.ActualHeight)>2||!(Call(window,"VerifyVideoSurfaceOwner",window) is bool owner&&owner))throw new("Preview video is not inside the right pane");
     channelList0=Logical(home.Deck).OfType<LiveChannelList>().Single();
     var preview=browserVideo;var previewMedia=Field(Field(window,"_tuner"),"_activeMedia");
     // After Refresh the loop waits up to 160 × 35 ms for a keyboard-focused tile whose item is
     // the trail's current focus item, then adopts that button.
     tileButton.Focus();Click(home.FooterRefresh);for(int wait=0;wait<160;wait++){await Task.Delay(35);var focused=WalkVisual(home.Deck).OfType<Button>().FirstOrDefault(b=>b.IsKeyboardFocused&&Position(trail.Now).FocusItem==((Tile)b.Tag).Item);if(focused!=null){tileButton=focused;break;}}
     if(!ReferenceEquals(preview,browserVideo)||previewMedia!=Field(Field(window,"_tuner"),"_activeMedia")||!tileButton.IsKeyboardFocused||browserVideo?.IsPlaying((Tile)tileButton.Tag)!=true)throw new("Refresh lost the live preview, selected channel or focus");
     // Media, Hwnd, tile and list source are captured before the second click so fullscreen and
     // Back can be checked by reference for reuse rather than a fresh tune.
     await CheckVolumeWheel(false);await CheckLiveActiveActions(tileButton);activeVlc=Field(tunerField,"_activeMedia");drawable=Prop(NativePlayer,"Hwnd");tuned=(Tile)tileButton.Tag;sourceItems=channelList0.ItemsSource;Click(tileButton);
     if(!fromPlayer||onHome||!NativeVideoFullscreen||activeVlc!=Field(tunerField,"_activeMedia")||!Equals(drawable,Prop(NativePlayer,"Hwnd")))throw new("Fullscreen reopened the stream or changed its drawable.");
     await CheckVolumeWheel(true);
    }
    if(home.Footer.IsVisible)throw new("Browse footer overlaps fullscreen playback");
    if(e=="Movie"){await CheckPlayingOptions();await CheckPlayerKeyboardWake();report.Add("repair36: real native video focus, 3-second idle hide, Up/Down/Enter/Tab repeat/release and Shift-Tab; no media restart, pause toggle or seek.");}
    if(playerBack==null)throw new("Missing player Back");Click(playerBack);
    if(!onHome||trail.Now.Page!=(e=="Series"?"series-detail":e=="Movie"?"movie-detail":"catalog"))throw new("Player Back did not restore the catalog");
    // After a layout pass and a ContextIdle dispatcher round, the channel list must be the same
    // non-empty instance with the same ItemsSource, still previewing the captured tile on the same
    // media.
    if(e=="Live"){window.UpdateLayout();await window.Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ContextIdle);if(channelList0==null||channelList0.Items.Count==0||!ReferenceEquals(channelList0,Logical(home.Deck).OfType<LiveChannelList>().Single())||!ReferenceEquals(sourceItems,channelList0.ItemsSource))throw new("Live Back rebuilt or emptied the selected channel list");if(browserVideo?.IsPlaying(tuned)!=true||!ReferenceEquals(activeVlc,Field(Field(window,"_tuner"),"_activeMedia")))throw new("Back lost the live preview session.");
     // Waits up to 100 × 45 ms for a Sport folder, and the following Single fails if it is still
     // missing or duplicated.
     var folders=Logical(home.Deck).OfType<ListBox>().Single(x=>AutomationProperties.GetName(x)=="Folders");for(int wait=0;wait<100&&!folders.Items.OfType<FolderChoice>().Any(f=>f.Key=="Sport");wait++)await Task.Delay(45);
     folders.SelectedItem=folders.Items.OfType<FolderChoice>().Single(f=>f.Key=="Sport");
     var second=await WaitForTile("Pattern Live Two");if(browserVideo?.IsPlaying(tuned)??false)throw new("Changing folder retained the old preview.");
     second.Focus();if(browserVideo?.IsPlaying((Tile)second.Tag)??false)throw new("Focus started a channel.");
     // A token source is planted as backgroundCatalogWork and the tune must cancel it. The finally
     // clears the field before the source is disposed.
     using(var cts=new CancellationTokenSource()){try{backgroundCatalogWork=cts;Click(second);if(!cts.IsCancellationRequested)throw new("A channel tune left an automatic catalog request active.");}finally{backgroundCatalogWork=null;}
      if(browserVideo?.IsPlaying((Tile)second.Tag)!=true||fromPlayer)throw new("Second folder channel did not preview.");}
     report.Add("Live: preview bounds and native drawable, same media during fullscreen and Back, folder change releases the stream, focus alone does not play.");
    }
    else if(e=="Series"||e=="Movie"){if(e=="Series"){Tile played=NamedButton("Play episode").Tag as Tile;if(played==null||played.Season!=2||played.Episode!=3)throw new("Player Back lost the selected episode");}
     if(e=="Series"){CheckStartOverFixture();report.Add("VOD: single click selects, Enter/Play explicitly activates, no tune on selection/down/cancel/back, sub-second skip, meaningful inline resume, native seek, explicit start over.");}
     Click(NamedButton("Back"));
     if(trail.Now.Page!="catalog")throw new("Detail Back did not restore poster wall");
     await WaitForTile(name);
    }
    // Returning to the playlist hub must release the preview, and for Live also the tune, so the
    // next kind starts clean.
    Click(home.FooterBack);if(trail.Now.Page!="playlist"||browserVideo!=null||(e=="Live"&&activeTune!=null))throw new("Playlist hub back or preview cleanup");
    report.Add(e+": decoded="+decoded+" displayed="+displayed);}
   // One more Back leaves the playlist hub before the favorites checks.
   Click(home.FooterBack);await CheckFavoriteNavigation();report.Add("Favorites: direct saved library and empty state, Add and Back, folder move, removal and reload from encrypted disk.");
   File.WriteAllText(resultPath,"PASS\n"+string.Join("\n",report));Hook.Log("PLAYBACK_SMOKE_PASS");pattern?.Dispose();pattern=null;window.Close();
  }catch(Exception ex){if((resultPath=Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE_RESULT"))!=null)File.WriteAllText(resultPath,"FAIL: "+ex.Message);Hook.Log("PLAYBACK_SMOKE_FAIL "+ex.GetType().Name);pattern?.Dispose();pattern=null;window.Close();}}
}
}
