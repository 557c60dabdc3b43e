/*
 * Runs the player's playback-side behaviour: a modal parental PIN overlay, route checks before
 * playback, a one-time resume of a live channel handed over through an environment variable, and
 * per-tune observation that samples media statistics, sets status text and writes stage lines to a
 * rotating log. StartTune creates the shared activeTune record. ObserveTune is then called
 * repeatedly against it, and EndTune closes it; TraceTune reads activeTune to fill in a missing
 * stream id. OfferLiveReturn stores a request in returning, and ResumeVisibleChannel consumes it
 * once the live catalog page for that account is shown. Test-only helpers send native key events
 * and check that the transport controls wake without changing playback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using PrilaTra.Core;
using System.Web;
using System.Security;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Automation;

namespace PrilaTra {
internal sealed partial class Skin {
	/// <summary>
	/// Passes the playback state to the relay host core and to any pending VPN core, skipping
	/// whichever is null. StartTune passes true and EndTune passes false.
	/// </summary>
	private void PrioritizePlayback(bool playing) {
		RelayHost.Core?.SetPlaybackActive(playing);
		pendingVpn?.Core.SetPlaybackActive(playing);
	}
	private void RequireForeground(Window targetWindow=null) {
		Window current=targetWindow??window;
		IntPtr currentWindow=new System.Windows.Interop.WindowInteropHelper(current).Handle;
		// For the main window the foreground handle may be a child, so its root owner (GA_ROOTOWNER)
		// is compared; a given test window must be the foreground itself.
		bool foreground=targetWindow==null? GetAncestor(GetForegroundWindow(),3)==currentWindow : GetForegroundWindow()==currentWindow;
		// Throwing here stops a keyboard check from sending synthesized keys while a different
		// window has focus.
		if(!current.IsActive || !foreground) throw new Exception("Keyboard UI checks require the isolated test window in the foreground.");
	}
	/// <summary>
	/// Sends real key events with keybd_event: Shift (virtual key 0x10) goes down first if
	/// requested, then the key. After a 90 ms wait the foreground is checked again. When repeat is
	/// set, two more key-down events imitate auto-repeat. whileHeld runs while the key is still
	/// down. The finally block releases only the keys that were actually pressed, so a failing
	/// check leaves none stuck. A 160 ms wait and a layout settle follow.
	/// </summary>
	private async System.Threading.Tasks.Task PressNativeKey(Key key, bool repeat=false, bool shift=false, Action whileHeld=null, Window targetWindow=null) {
		// Allowed only under the playback or navigation smoke fixture; see TestPlayback.
		if(!TestPlayback) throw new InvalidOperationException("Keyboard proof requires isolated fixture");
		RequireForeground(targetWindow);
		byte virtualKey=(byte)KeyInterop.VirtualKeyFromKey(key);bool held=false,shiftHeld=false;
		try{if(shift){keybd_event(0x10,0,0,UIntPtr.Zero);shiftHeld=true;}
			keybd_event(virtualKey,0,0,UIntPtr.Zero);held=true;await System.Threading.Tasks.Task.Delay(90);RequireForeground(targetWindow);
			if(repeat){keybd_event(virtualKey,0,0,UIntPtr.Zero);keybd_event(virtualKey,0,0,UIntPtr.Zero);await System.Threading.Tasks.Task.Delay(90);}
			whileHeld?.Invoke();
		} finally {if(held)keybd_event(virtualKey,0,KeyUpFlag,UIntPtr.Zero);if(shiftHeld)keybd_event(0x10,0,KeyUpFlag,UIntPtr.Zero);}
		await System.Threading.Tasks.Task.Delay(160);await SettleLayout();
	}
	/// <summary>
	/// With playback paused, each of Up, Down, Enter and Tab pressed while the native video view
	/// holds focus must reveal the transport and move focus into it. It must not start playback,
	/// move the time by more than 200, or replace the active media. Each round first waits up to 6
	/// seconds for the controls and the full-screen popup to hide and for focus to return to the
	/// native view. A final Shift+Tab from the native view must also enter the transport.
	/// </summary>
	private async Task CheckPlayerKeyboardWake() {
		if((Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE")=="playback"&&fromPlayer) && NativePlayer is LibVLCSharp.Shared.MediaPlayer player){
			Border controls=(Border)window.FindName("ControlsBar");Popup popup=(Popup)window.FindName("FullScreenControlsPopup");
			// The cursor position and the playing state are saved so the finally block can put
			// them back.
			object native=Field(window,"_videoView"),media=Field(Field(window,"_tuner"),"_activeMedia");bool wasPlaying=player.IsPlaying;TestPoint pointer;GetCursorPos(out pointer);
			try{player.SetPause(true);await System.Threading.Tasks.Task.Delay(200);window.Activate();Call(window,"ShowControls");
				// Parks the cursor on the controls bar, 2 px inside its top-left corner.
				Point target=controls.PointToScreen(new Point(2,2));SetCursorPos((int)target.X,(int)target.Y);await SettleLayout();
				foreach(Key key in new[]{Key.Up,Key.Down,Key.Enter,Key.Tab}){
					Call(window,"ShowControls");await SettleLayout();
					if(playSwitch?.Focus()!=true)throw new Exception("Play/Pause cannot be focused before hiding");
					long beforeTime=player.Time;DateTime deadline=DateTime.UtcNow+TimeSpan.FromSeconds(6);
					while((popup.IsOpen||controls.Visibility!=Visibility.Collapsed)&&DateTime.UtcNow<deadline)await System.Threading.Tasks.Task.Delay(80);
					object focused=Prop(native,"Focused");if(popup.IsOpen||controls.Visibility!=Visibility.Collapsed||!(focused is bool value&&value))throw new Exception("Three-second hide did not return focus to the native video control");
					await PressNativeKey(key,true,false,()=>{
						if(!popup.IsOpen||player.IsPlaying||controls.IsKeyboardFocusWithin)throw new Exception("Held wake key activated playback or moved focus before release");
					});
					// media is compared by reference with the object captured before the loop, so
					// any re-tune counts as a change.
					if(!popup.IsOpen||!controls.IsKeyboardFocusWithin||player.IsPlaying||Math.Abs(player.Time-beforeTime)>200||media!=Field(Field(window,"_tuner"),"_activeMedia"))throw new Exception("Native wake changed media, time or playback state instead of only revealing transport");
				}
				Call(native,"Focus");
				await PressNativeKey(Key.Tab,false,true);
				if(!controls.IsKeyboardFocusWithin||player.IsPlaying)throw new Exception("Shift Tab did not enter the transport without changing playback");
			}finally{Call(window,"CancelTransportWake");Call(window,"ShowControls");SetCursorPos(pointer.X,pointer.Y);if(wasPlaying)player.SetPause(false);}
		} else throw new InvalidOperationException("Player keyboard fixture origin");
	}
	/// <summary>
	/// Shows the PIN overlay and blocks in a nested dispatcher frame until prompt.Finish ends it,
	/// then returns prompt.accepted. It returns false without showing anything if a prompt is
	/// already open (cancelPin set), the window is hidden, or the call is off the UI thread.
	/// </summary>
	private bool PinEntry(bool setup) {
		if(cancelPin!=null || !window.IsVisible || !window.Dispatcher.CheckAccess()) return false;
		UIElement restoreFocus=Keyboard.FocusedElement as UIElement;
		// The overlay spans every row and column of root (at least one of each) and sits at
		// z-index 1900 above the other content.
		Grid overlay=new Grid{Background=Brush("#EE050508"),Focusable=true};Panel.SetZIndex(overlay,1900);Grid.SetRowSpan(overlay,Math.Max(root.RowDefinitions.Count,1));Grid.SetColumnSpan(overlay,Math.Max(root.ColumnDefinitions.Count,1));
		Grid content=new Grid();overlay.Children.Add(content);LivePane pane=browserVideo;
		// When the browser pane has attached video, the overlay is split 3:1 and the video moves
		// into a 16:9 slot in the right column. Its height is window width × 0.24 × 9/16; for
		// example, 1280 px gives 172.8 px.
		if(pane?.HasAttachedVideo==true){
			overlay.ColumnDefinitions.Add(new ColumnDefinition{Width=Star(3)});
			overlay.ColumnDefinitions.Add(new ColumnDefinition{Width=Star(1)});
			Grid guided=new Grid{Height=Math.Max(1,window.ActualWidth*.24*9/16),Margin=new Thickness(5),VerticalAlignment=VerticalAlignment.Top};
			Grid.SetColumn(guided,1);overlay.Children.Add(guided);
			pane.SetAnalysisSlot(guided);
		}
		StackPanel panel=new StackPanel{Width=275};
		panel.Margin=new Thickness(8,6,8,6);
		ScrollViewer pinScroller=Scroll(panel);
		pinScroller.HorizontalAlignment=HorizontalAlignment.Center;
		pinScroller.VerticalAlignment=VerticalAlignment.Center;
		content.Children.Add(pinScroller);
		TextBlock title=Text(setup?L("Set parental PIN","تنظیم رمز والدین"):L("Enter parental PIN","رمز والدین را وارد کنید"),22,"#F2E7ED",true);
		panel.Children.Add(title);
		TextBlock hint=Text(setup?L("Enter four digits, then confirm.","چهار رقم وارد و تأیید کنید."):L("Enter your PIN to continue.","برای ادامه رمز خود را وارد کنید."),13,"#F3EDEE",false);
		panel.Children.Add(hint);
		// Setup accepts exactly four digits, so the box is capped at 4; entry allows up to 12.
		PasswordBox box=new PasswordBox{Style=(Style)home.FindResource("GalretoPassword"),FontSize=23,MaxLength=setup?4:12,Margin=new Thickness(0,7,0,4),Height=38,Background=Brush("#19141B"),Foreground=Brush("#FFFFFF"),HorizontalContentAlignment=HorizontalAlignment.Center,VerticalContentAlignment=VerticalAlignment.Center};
		AutomationProperties.SetName(box,"Parental PIN");
		panel.Children.Add(box);
		UniformGrid numbers=new UniformGrid{Columns=3,Rows=4};
		panel.Children.Add(numbers);
		TextBlock error=Text("",13,"#FA9EB9",false);panel.Children.Add(error);
		UniformGrid actions=new UniformGrid{Columns=2,Rows=1};
		panel.Children.Add(actions);
		DispatcherFrame frame=new DispatcherFrame();
		// The prompt keeps its state in PinPrompt (Skin.PinPromptAndToolRows.cs), whose Submit checks an entry against
		// the saved PIN hash and saves a new PIN on setup.
		PinPrompt prompt=new PinPrompt{owner=this,frame=frame,box=box,setup=setup,error=error,title=title,hint=hint};
		// Every exit path (Back, Escape, window close, cancelPin) goes through prompt.Finish,
		// which ends the nested frame.
		void Finish(bool success)=>prompt.Finish(success);
		void Quit(object sender,EventArgs e) {
			Finish(false);
		}
		void Add(string k) {
			Button button=Choice(k,delegate{
				// Clear also discards a pending first setup entry, so confirmation starts over.
				// Backspace leaves an empty box unchanged.
				if(k=="Clear"){box.Clear();prompt.first=null;error.Text="";}
				else if(k=="⌫"){box.Password=box.Password.Length==0?box.Password:box.Password.Remove(box.Password.Length-1);error.Text="";}
				else box.Password+=k;
			});button.Margin=new Thickness(2);button.MinHeight=31;button.HorizontalContentAlignment=HorizontalAlignment.Center;numbers.Children.Add(button);
		}
		// Builds a 3×4 keypad in reading order: 1–9, then backspace, 0 and Clear.
		string[] pad={"1","2","3","4","5","6","7","8","9","⌫","0","Clear"};
		foreach(string k in pad)Add(k);
		actions.Children.Add(Choice(L("Back","برگشت"),delegate{Finish(false);}));
		actions.Children.Add(Choice(L("Continue","ادامه"),delegate{
			if(setup){
				// Setup takes two passes: the first exactly four digit entry is kept in first, in
				// the ASCII digits Submit compares, and the box cleared; only a second matching
				// entry accepts.
				if(prompt.first==null){if(box.Password.Length!=4){error.Text=L("Use exactly four digits.","دقیقاً چهار رقم وارد کنید.");box.Clear();return;}prompt.first=ParentalPolicy.Digits(box.Password);box.Clear();title.Text=L("Confirm parental PIN","رمز والدین را تأیید کنید");error.Text="";return;}
				if(ParentalPolicy.Digits(box.Password)!=prompt.first){error.Text=L("PINs do not match. Start again.","رمزها یکی نیستند. دوباره شروع کنید.");prompt.first=null;box.Clear();title.Text=L("Set parental PIN","تنظیم رمز والدین");return;}
			}
			// Reached for normal entry, or on setup only after both entries matched.
			prompt.Submit();
		}));
		KeyboardNavigation.SetTabNavigation(overlay,KeyboardNavigationMode.Cycle);
		KeyboardNavigation.SetDirectionalNavigation(overlay,KeyboardNavigationMode.Contained);
		// Escape cancels. Enter with input mirrors Continue. Top-row and numpad digits are
		// appended. Back and Delete remove the last character.
		overlay.PreviewKeyDown+=(o,e)=>{
			if(e.Key==Key.Escape){Finish(false);e.Handled=true;return;}
			if(e.Key==Key.Enter&&box.Password.Length>0){
				// In setup, Enter on a first four-character entry stores it directly. Otherwise
				// Enter presses the Continue button, which is found by its localized caption. A
				// setup entry that is not four characters long falls through unhandled.
				if(setup&&prompt.first==null&&box.Password.Length==4){
					prompt.first=ParentalPolicy.Digits(box.Password);box.Clear();title.Text=L("Confirm parental PIN","رمز والدین را تأیید کنید");error.Text="";e.Handled=true;
				}else if(!setup||box.Password.Length==4){
					actions.Children.OfType<Button>().First(x=>Equals(x.Content,L("Continue","ادامه"))).RaisePressedEvent();e.Handled=true;
				}
				return;
			}
			// Key names like D7 or NumPad7 reduce to "7". Delete becomes "elete" and is rejected
			// by the length check, then handled as deletion below.
			if(e.Key.ToString().StartsWith("D",StringComparison.Ordinal)||e.Key.ToString().StartsWith("NumPad",StringComparison.Ordinal)){
				string text=e.Key.ToString().Replace("D","").Replace("NumPad","");
				if(text.Length==1&&"0123456789".Contains(text)){box.Password+=text;e.Handled=true;}
			}
			if(e.Key==Key.Back||e.Key==Key.Delete){
				box.Password=box.Password.Length==0?box.Password:box.Password.Remove(box.Password.Length-1);error.Text="";e.Handled=true;
			}
		};
		// cancelPin lets other code close the prompt, and closing the window also finishes it with
		// false.
		cancelPin=delegate{Finish(false);};window.Closed+=Quit;root.Children.Add(overlay);box.Focus();
		// Whatever the outcome, this unhooks the close handler, clears cancelPin and the typed
		// digits, and returns the video to its pane. It also removes the overlay and refocuses the
		// earlier element if it is still visible.
		try{Dispatcher.PushFrame(frame);}finally{window.Closed-=Quit;cancelPin=null;box.Clear();prompt.first=null;pane?.SetAnalysisSlot(null);root.Children.Remove(overlay);
			if(restoreFocus?.IsVisible==true)restoreFocus.Focus();}
		return prompt.accepted;
	}
	/// <summary>
	/// Maps a block reason code to the footer message. Any code not listed, including
	/// "disconnected", gets the disconnected text.
	/// </summary>
	private static string ExplainRoute(string why)=>why=="subscription-inactive"?"GALRETO VPN is not active for this Windows device.":why=="connecting"?"GALRETO is still checking the protected connection.":why=="account-unavailable"?"This playlist is not available on the selected VPN connection.":why=="unprotected-address"?"This title did not receive a protected playback address.":"GALRETO VPN is disconnected.";
	/// <summary>
	/// The device check comes first. With no relay core, playback is direct and allowed. With a
	/// gateway, a null block means allowed. Otherwise the reason (or "disconnected" when there is
	/// no gateway) is logged as BLOCKED and shown in the footer.
	/// </summary>
	private bool RequirePlaybackRoute(Tile tile) {
		if(!DeviceAllowsPlayback()) return false;
		if(RelayHost.Core==null) return true;
		string block=RelayHost.Gateway?.PlaybackBlock(Selected,Txt(tile.Item,"Url"));
		if(RelayHost.Gateway!=null&&block==null) return true;
		string why=block??"disconnected";TraceTune("BLOCKED",why,Txt(tile.Item,"MediaKind"),0,0,LiveReturn.NumericId(Txt(tile.Item,"Url")));
		home.FooterNote(ExplainRoute(why));return false;
	}
	private void OfferLiveReturn() {
		// Acts only when there is no relay core, the production-version variable has the expected
		// value, and the window has no owner.
		if(RelayHost.Core!=null ||Environment.GetEnvironmentVariable("GALRETO_PRODUCTION_VERSION")!="1.1.48")return;
		if(window.Owner!=null)return;
		string value=Environment.GetEnvironmentVariable("GALRETO_DIRECT_CHANNEL");if(value==null)return;
		// The variable is cleared before parsing, so the hand-over is consumed once even when
		// parsing fails.
		Environment.SetEnvironmentVariable("GALRETO_DIRECT_CHANNEL",null);
		LiveReturn request=LiveReturn.Parse(value,DateTimeOffset.UtcNow.ToUnixTimeSeconds());
		if(request==null)return;
		// Deferred to idle time, the request is accepted only if the account exists and is among
		// the profiles. It then sets returning and opens that account's live catalog, where
		// ResumeVisibleChannel picks it up.
		window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{
			if(!window.IsLoaded)return;
			if(Account(request.Account)==null||!Profiles(false,false).Any(a=>Txt(a,"Id")==request.Account))return;
			returning=request;Enter(new Place("playlist",request.Account,""));Browse("live",request.Account,"");
		}));
	}
	private void ResumeVisibleChannel(Place page,List<Tile> rows,CancellationToken ct) {
		LiveReturn request=returning;
		// Runs only for the live catalog page of the requested account with no relay core.
		// returning is cleared before the age check, so stale requests are dropped rather than
		// retried.
		if(request==null||page.Page!="catalog"||page.Tab!="live"||page.Id!=request.Account||RelayHost.Core!=null)return;
		returning=null;
		// Requests older than 180 seconds are ignored; for example, one issued 200 seconds ago.
		if(DateTimeOffset.UtcNow.ToUnixTimeSeconds()-request.Issued>180)return;
		// Two results are enough to tell a unique match from an ambiguous one. Zero or several
		// matches log channel-not-found.
		Tile[] matches=rows.Where(x=>LiveReturn.NumericId(Txt(x.Item,"Url"))==request.Id).Take(2).ToArray();
		if(matches.Length!=1){TraceTune("RESUME","channel-not-found","Live",0,0,"");return;}
		Tile row=matches[0];
		window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(()=>{
			// The deferred play is abandoned if the load was cancelled, the page changed or
			// another account was selected. Otherwise playOrder and playIndex are set to the row's
			// position in rows before it plays.
			if(ct.IsCancellationRequested || trail.Now!=page || Selected!=request.Account)return;
			TraceTune("RESUME","direct-choice","Live",0,0,"");
			playOrder=rows;playIndex=rows.IndexOf(row);PlayTile(row);
		}));
	}
	private bool TestPlayback=>Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE")=="playback"||Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE")=="navigation";
	/// <summary>
	/// Window-level shortcuts work only without modifiers: Space presses the native play/pause
	/// button, and Left and Right seek by ∓10000. They are skipped when already handled, while a
	/// PIN prompt is open, or on the home screen. System keys are read through SystemKey.
	/// </summary>
	private void InstallPlayerInput() {
		window.KeyDown+=delegate(object _,KeyEventArgs e){
			if(e.Handled || cancelPin!=null || onHome)return;
			Key key=e.Key==Key.System?e.SystemKey:e.Key;
			if(Keyboard.Modifiers!=ModifierKeys.None)return;
			if(key==Key.Space){NativeButton("PlayPauseButton");e.Handled=true;return;}
			if(key==Key.Left){Seek(-10000);e.Handled=true;return;}
			if(key==Key.Right){Seek(10000);e.Handled=true;return;}
		};
	}

	/// <summary>
	/// An empty id is filled from the active tune's URL. The lock serializes writers. A log over
	/// 524288 bytes is moved to .old, replacing the earlier one, so at most two files are kept. IO
	/// and access failures are ignored so logging does not interrupt playback.
	/// </summary>
	private void TraceTune(string stage,string why,string kind,int decoded,int displayed,string id="") {
		if(id=="") {
			TuneObservation active=activeTune;
			if(active!=null)id=LiveReturn.NumericId(Txt(active.Row.Item,"Url"));
		}
		try {
			lock(tuneLogLock) {
				string folder=System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),log=Path.Combine(folder,"GALRETO Player","logs","live-playback.log");
				Directory.CreateDirectory(Path.GetDirectoryName(log));
				FileInfo file=new FileInfo(log);
				if(file!=null&&file.Exists&&file.Length>524288)File.Move(log,log+".old",true);
				File.AppendAllText(log,DateTimeOffset.Now.ToString("o")+" PLAY version=1.1.48 session="+tuneSession+" test="+tuneTag
					+" pid="+Environment.ProcessId.ToString(CultureInfo.InvariantCulture)+" stage="+stage+" reason="+why+" media="+kind+" streamId="+id
					+" route="+(RelayHost.Core?.Status??"DIRECT")
					+" decoded="+decoded.ToString(CultureInfo.InvariantCulture)+" displayed="+displayed.ToString(CultureInfo.InvariantCulture)+"\n");
			}
		}catch(IOException) {}catch(UnauthorizedAccessException) {}
	}
	private void BrandPlayer() {
		// Replaces the idle logo and background. It also keeps idleMessage, which StartTune,
		// EndTune and ObserveTune later rewrite.
		Grid brand=window.FindName("IdleBackground") as Grid;if(brand==null)return;
		Image logo=Logical(brand).OfType<Image>().FirstOrDefault();
		if(logo!=null){logo.Source=Home.Asset("home-z.png");logo.Width=84;logo.Height=84;logo.Opacity=1;AutomationProperties.SetName(logo,"PrilaTra");}
		brand.Background=Brush("#000000");
		idleMessage=window.FindName("IdleBackgroundText") as TextBlock;
		if(idleMessage!=null){idleMessage.Text=L("Choose a title to play","یک عنوان برای پخش انتخاب کنید");idleMessage.Foreground=Brush("#DBD3DF");}
	}
	/// <summary>
	/// Any running tune is ended first so its evidence and CLOSE line are recorded. PreviousMedia
	/// captures the tuner's current media so ObserveTune can tell when a new media object takes
	/// over.
	/// </summary>
	private void StartTune(Tile row) {
		YieldCatalogToPlayer();
		if(activeTune!=null)EndTune();
		PrioritizePlayback(true);
		activeTune=new TuneObservation{Row=row,EvidenceAccount=EvidenceAccountScope(Selected),EvidenceKey=ContentEvidenceKey(Selected,row),EvidenceRoute=RouteName(RelayHost.Core),PreviousMedia=Field(Field(window,"_tuner"),"_activeMedia")};
		string kind=Txt(row.Item,"MediaKind");
		if(idleMessage!=null)idleMessage.Text=L("Opening ","در حال باز کردن ")+row.Name;
		if(streamStatus!=null)streamStatus.Text=L("Waiting for video…","در انتظار تصویر…");
		TraceTune("OPEN","selected",kind,0,0);
	}
	/// <summary>
	/// Order matters: unbind the freeze tracking, keep the evidence, record protected history when
	/// HistoryTime is set, and log CLOSE as had-video or no-frame. Only then is activeTune cleared
	/// and playback priority dropped.
	/// </summary>
	private void EndTune() {
		if(activeTune!=null) activeTune.Freeze.Unbind();
		TuneObservation previous=activeTune;
		if(previous!=null)KeepPlaybackEvidence(previous);
		if(previous!=null&&previous.HistoryTime!=null)RememberProtected(previous,NativePlayer,true);
		if(activeTune!=null) TraceTune("CLOSE",activeTune.First?"had-video":"no-frame",Txt(activeTune.Row.Item,"MediaKind"),activeTune.Decoded,activeTune.Displayed);
		activeTune=null;
		PrioritizePlayback(false);
		if(idleMessage!=null) idleMessage.Text=L("Choose a title to play","یک عنوان برای پخش انتخاب کنید");
		if(streamStatus!=null) streamStatus.Text="";
	}
	private void ObserveTune(object player) {
		TuneObservation observed=activeTune;if(observed==null)return;
		ClaimSeriesRequest(observed);
		CheckSeriesEnd(observed);
		string kind=Txt(observed.Row.Item,"MediaKind");
		object tuner=Field(window,"_tuner");
		bool seenCurrent=false;
		LibVLCSharp.Shared.Media media=null;
		LibVLCSharp.Shared.MediaStats? statistics=null;
		// Under the tuner's gate lock, media counts as current only if the active request's
		// channel id matches the row's Id and the media object differs from PreviousMedia.
		// PreviousMedia is then cleared so later samples of the same object are accepted. Decoded
		// and Displayed keep their running maximum, so a counter reset never lowers them.
		if(tuner!=null&&Field(tuner,"_gate") is object gate)lock(gate){
				if(Txt(Field(tuner,"_activeRequest"),"ChannelId")==Txt(observed.Row.Item,"Id")&&Field(tuner,"_activeMedia") is LibVLCSharp.Shared.Media current&&current!=observed.PreviousMedia){
					seenCurrent=observed.SeenCurrent=true;observed.PreviousMedia=null;
					try {
						LibVLCSharp.Shared.MediaStats currentStatistics=current.Statistics;
						media=current;statistics=currentStatistics;
						observed.Decoded=Math.Max(observed.Decoded,currentStatistics.DecodedVideo);
						observed.Displayed=Math.Max(observed.Displayed,currentStatistics.DisplayedPictures);
					} catch(ObjectDisposedException){}
				}
		}
		long now=Environment.TickCount64;
		try{SampleDesktopPlayback(observed,media,statistics,player as LibVLCSharp.Shared.MediaPlayer,now);}
		catch(ObjectDisposedException){observed.Freeze.Timeline.Interrupt();}
		// With a relay core, protected history is recorded once any picture has been displayed, or
		// once the current media is playing with a positive time.
		if(RelayHost.Core != null && (observed.Displayed>0 || seenCurrent && player as LibVLCSharp.Shared.MediaPlayer is {IsPlaying:true,Time:>0L}))RememberProtected(observed,player,false);
		if(!observed.First && observed.Displayed>0) {
			observed.First=true;RememberHistoryChannel(observed.Row);TraceTune("FIRST_FRAME","video-output",kind,observed.Decoded,observed.Displayed);
		}
		long age=Environment.TickCount64-observed.Started;
		// A failure needs an age over 1200 ms plus either a visible retry button (after 4500 ms,
		// or once current media was seen) or current media with player state Error. For example,
		// with no media seen and the retry button visible, 3000 ms is not yet a failure but 5000
		// ms is.
		bool protectedFailure=age>1200 && ((age>4500 || observed.SeenCurrent) && (window.FindName("RetryPlaybackButton") as Button)?.Visibility==Visibility.Visible || seenCurrent && Txt(player,"State")=="Error");
		string why="";
		if(protectedFailure) {
			// Pulls a 4xx or 5xx code from status text such as "HTTP/1.1 error: 503" or "status
			// code=404", giving reason http-503 or http-404.
			Match diagnostic=Regex.Match((window.FindName("StatusText") as TextBlock)?.Text??"",@"(?i)(?:HTTP(?:/\d(?:\.\d)?)?(?:\s+error)?|status(?: code)?)\s*[:=]?\s*([45]\d\d)\b");
			string backendReason=diagnostic.Success?"http-"+diagnostic.Groups[1].Value:"native-error";
			why=diagnostic.Success ? "Stream returned HTTP "+diagnostic.Groups[1].Value+"." : "The stream could not be opened.";
			// FAILED is logged once per failure episode. RECOVERED resets Failed and Late when
			// current media displays pictures while the player is playing.
			if(!observed.Failed){observed.Failed=true;TraceTune("FAILED",backendReason,kind,observed.Decoded,observed.Displayed);}
		}
		else if(observed.Failed && seenCurrent && statistics is {DisplayedPictures:>0} && player as LibVLCSharp.Shared.MediaPlayer is {IsPlaying:true}) {
			observed.Failed=observed.Late=false;TraceTune("RECOVERED","current-video-output",kind,observed.Decoded,observed.Displayed);
		}
		else if(!observed.First) {
			// Before the first frame, the text reads "Opening stream…" until 12000 ms and then the
			// no-frame message, logged once as NO_FRAME.
			bool late=age>=12000;why=late ? "No video frame received yet." : "Opening stream…";
			if(late && !observed.Late){observed.Late=true;TraceTune("NO_FRAME","waiting",kind,observed.Decoded,observed.Displayed);}
		}
		// A non-empty host recovery status overrides the reason. An empty reason hides the status
		// line, and a non-empty one is also shown under the title name.
		string recovery=Host.PlaybackRecoveryStatus;if(!string.IsNullOrEmpty(recovery))why=recovery;
		if(streamStatus!=null) {streamStatus.Text=why;streamStatus.Visibility=why==""?Visibility.Collapsed:Visibility.Visible;}
		if(idleMessage!=null&&why!="")idleMessage.Text=observed.Row.Name+"\n"+why;
	}
	private void ApplyGalretoHints(Window w) {
		w.Resources[typeof(ToolTip)]=home.FindResource("GalretoHint");
	}
	private Style PlayerStyle(string name) {
		// The theme dictionary is loaded on first use and then reused.
		if(playerTheme==null)playerTheme=new ResourceDictionary{Source=new Uri("/PrilaTra.Skin;component/PlayerToolsTheme.xaml",UriKind.Relative)};
		return (Style)playerTheme[name];
	}
	private object NativePlayer => Field(window,"_mediaPlayer");
	private object PlayingItem => Prop(Field(window,"_playbackState"),"PlayingChannel");
	/// <summary>
	/// Returns the cached key while the playing item, gateway and account are unchanged. Otherwise
	/// it derives the identity through ItemIdentity.For, found by reflection in the item's
	/// assembly, falling back to Id.
	/// </summary>
	private string CurrentKey() {
		object current=PlayingItem;string account=Selected;RelayGateway gateway=RelayHost.Gateway;
		// Empty when nothing is playing or no account is selected.
		if(current==null || account=="")return "";
		if(current==keyedItem && (object)gateway==keyedGateway && account==keyedAccount)return itemKey;
		Type type=current.GetType();
		MethodInfo id=type.Assembly.GetType("PrilaTra.Core.ItemIdentity")?.GetMethod("For",new []{type});
		string identity=id?.Invoke(null,new []{current})?.ToString()??Txt(current,"Id"),old=PlayerPrefs.Key(account,identity),url=Txt(current,"Url"),remote=gateway!=null?gateway.HistoryRemote(account,url):RouteHistoryView.DirectRemote(url);
		// With a known remote, the key combines the media kind, a newline and the remote address.
		// Otherwise the identity-based key is used.
		string kind=Txt(current,"MediaKind"),remoteKey=!string.IsNullOrEmpty(remote) ? PlayerPrefs.Key(account,kind+"\n"+remote) : old;
		// With a gateway but an empty remote, the ProtectedRecent key replaces it when one can be
		// built.
		if(gateway!=null && remote=="") {
			ProtectedRecent recent=ProtectedRecent.From(account,current,_ => "");
			if(recent!=null)remoteKey=PlayerPrefs.Key(account,recent.Key);
		}
		// Moves saved sound settings from the old key to the new one, but only when the new key
		// has none yet.
		if(remoteKey!=old && !options.SoundMemory.ContainsKey(remoteKey) && options.SoundMemory.Remove(old,out ChannelSound previous))options.SoundMemory[remoteKey]=previous;
		keyedItem=current;keyedGateway=gateway;keyedAccount=account;return itemKey=remoteKey;
	}
	private object ReplayContext => Field(window,"_catchupPlayback");
	/// <summary>
	/// Live means no catch-up context is active and the playing item's kind is Live.
	/// </summary>
	private bool IsLivePlayer => ReplayContext==null && Txt(PlayingItem,"MediaKind")=="Live";
}}
