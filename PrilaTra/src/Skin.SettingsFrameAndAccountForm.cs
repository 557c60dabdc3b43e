/*
 * Builds the settings screen and the playlist add/edit form, and commits account edits.
 * SettingsFrame lays out a header, a left rail of section buttons and a right content column.
 * Settings then fills that column per tab, and AccountForm builds the form whose save and remove
 * go through PlaylistEditor. Commit applies an editing session to the shared State, rolling the
 * accounts back if the write throws. The focus helpers find the rail and content through the
 * SettingsFrameParts tag that SettingsFrame stores. CheckSelector throws when a control's selector
 * template parts do not render as required.
 */
namespace PrilaTra;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrilaTra.Core;
internal sealed partial class Skin
{
/// <summary>
/// Templates are applied and layout forced first so FindName can find the parts and ActualWidth and
/// ActualHeight are measured; a hidden selector passes once its visibility matches, with no further
/// checks.
/// </summary>
private static void CheckSelector(Control owner,bool visible){owner.ApplyTemplate();owner.UpdateLayout();
 var selector=owner.Template.FindName("Selector",owner) as Control;if(selector==null||selector.IsHitTestVisible||selector.IsVisible!=visible)throw new Exception("Input selector visibility: "+AutomationProperties.GetName(owner));if(!visible)return;
 selector.ApplyTemplate();selector.UpdateLayout();
 // In keyboard mode the spotlight must sit exactly at the centre of its rendered size.
 var spotlight=selector.Template.FindName("Spotlight",selector) as SelectorSpotlight;if(spotlight==null||spotlight.Focusable||spotlight.IsHitTestVisible||spotlight.ActualWidth<8||(Home.GetKeyboardMode(owner)&&spotlight.Center!=new Point(spotlight.RenderSize.Width/2,spotlight.RenderSize.Height/2)))throw new Exception("Selector input owner or template is missing.");
 var upper=selector.Template.FindName("UpperRail",selector) as System.Windows.Shapes.Path;var lower=selector.Template.FindName("LowerRail",selector) as System.Windows.Shapes.Path;
 // Round spotlights need both rail paths visible as PathGeometry exactly 3 high; any other
 // spotlight needs both rails absent or collapsed and a gradient rail brush with at least five
 // stops.
 if(SelectorSpotlight.GetRound(spotlight))
 {if(upper==null||lower==null||!upper.IsVisible||!lower.IsVisible||!(upper.Data is PathGeometry)||!(lower.Data is PathGeometry)||upper.ActualHeight!=3||lower.ActualHeight!=3)throw new Exception("Intentional round selectors lost their legacy rendering.");}
 else if((upper!=null&&upper.Visibility!=Visibility.Collapsed)||(lower!=null&&lower.Visibility!=Visibility.Collapsed)||!(spotlight.RailBrush is LinearGradientBrush gradient)||gradient.GradientStops.Count<5)throw new Exception("Ordinary selectors must not draw the legacy three-DIP paths.");
}
/// <summary>
/// Because &amp;&amp; binds tighter than ||, all=true keeps every account except the two
/// placeholder ids; otherwise restricted accounts (unless includeRestricted), hidden profiles and
/// sample playlists are dropped as well.
/// </summary>
private IEnumerable<object> Profiles(bool all=false,bool includeRestricted=false)=>Items(Prop(State,"Accounts")).Where(a=>Txt(a,"Id")!=emptyInventoryId&&Txt(a,"Id")!="no-visible-playlists").Where(a=>all||(includeRestricted||!KnownRestricted(Txt(a,"Id")))&&!options.HiddenProfiles.Contains(Txt(a,"Id"))&&!Options.IsSample(Txt(a,"Name"),Txt(Prop(a,"Settings"),"M3uUrl")));
/// <summary>
/// Reads OriginalState when the relay host has one, so manageable lists ignore restriction and
/// hidden-profile filtering and only drop placeholders and samples.
/// </summary>
private IEnumerable<object> ManageableProfiles()=>Items(Prop((RelayHost.OriginalState??State),"Accounts")).Where(a=>{string id=Txt(a,"Id");return id!=emptyInventoryId&&id!="no-visible-playlists"&&!Options.IsSample(Txt(a,"Name"),Txt(Prop(a,"Settings"),"M3uUrl"));});
/// <summary>
/// With no known status for the route, the account counts as unrestricted.
/// </summary>
private bool KnownRestricted(string id)=>home.KnownStatus(CachedEvidenceRoute(id,StatusRoute(id)))?.BlocksSelection(DateTimeOffset.UtcNow)??false;
/// <summary>
/// Options are saved before the subtitle style and home settings are refreshed from them.
/// </summary>
private void Persist(){options.Save();styleHook.Style=options.Subtitle;home.ApplyOptions(options);}
private Grid Settings(string tab)
{
 // Unknown tab names fall back to "setup", matching SettingsFrame's fallback to index 0.
 if(!settingTabs.Any(t=>t.Tab==tab))tab="setup";
 var frame=SettingsFrame(tab,out var body);
 switch(tab)
 {
 case "setup":SetupRows(body);break;
 case "player":SubtitleRows(body);SettingRow(body,L("Playback defaults","پیش‌فرض‌های پخش"),"›",()=>Enter(new Place("playdefaults")));break;
 case "parental":ParentMenu(body);break;
 case "categories":
  body.Children.Add(Text(L("Select Playlist","انتخاب پلی‌لیست"),24,"#FFFFFF",true));
  var profiles=Profiles().Where(a=>FavoriteSourceAllowed(Txt(a,"Id"))).ToList();
  // Permission is checked again at click time, because the row may have been built before the
  // playlist became hidden or expired; Access must also pass before the folder setup opens.
  foreach(var a in profiles){string id=Txt(a,"Id");SettingRow(body,Txt(a,"Name"),"›",()=>{if(!FavoriteSourceAllowed(id)){Message("This playlist is hidden or expired.");return;}if(Access(id))Enter(new Place("folder-setup",id,""));});}
  // With no visible playlists, the only row leads to the accounts tab.
  if(profiles.Count==0)SettingRow(body,L("No visible playlists","پلی‌لیست قابل نمایش وجود ندارد"),L("Account & Legal","حساب و قوانین"),()=>Replace(new Place("settings","","accounts")));
  break;
 case "favorite":FavoritePanel(body);break;
 case "fast":
  Hint(body,L("Performance mode reduces artwork and decorative motion. Playlists, favorites, the PIN and playback settings are kept.","این حالت تصاویر و حرکت‌های تزئینی را کاهش می‌دهد. پلی‌لیست، علاقه‌مندی، رمز و تنظیمات پخش حفظ می‌شوند."));
  var row=new UniformGrid{Rows=1,Columns=2,MaxWidth=390,HorizontalAlignment=HorizontalAlignment.Left};
  body.Children.Add(row);
  // OFF is added first, then ON; the button matching options.Lite gets a dot suffix and the
  // "active" tag.
  foreach(var value in new[]{false,true})
  {
   string text=value?"ON":"OFF";
   var choice=FeatureButton(text,"CinemaTab",()=>ChangeSetting(()=>options.Lite=value),options.Lite==value?text+"   ●":text);
   choice.MinWidth=120;choice.Height=54;choice.Margin=new Thickness(0,4,10,8);choice.Tag=options.Lite==value?"active":null;row.Children.Add(choice);
  }
  Hint(body,options.Lite?L("ON — decorative animation and artwork are reduced.","روشن — انیمیشن‌های تزئینی و تصاویر کاهش یافته‌اند."):L("OFF — full visual effects are enabled.","خاموش — جلوه‌های بصری کامل فعال هستند."));
  Hint(body,L("Changes apply immediately. This setting does not measure device or internet speed.","تغییرات فوراً اعمال می‌شوند. این تنظیم سرعت دستگاه یا اینترنت را اندازه‌گیری نمی‌کند."));
  break;
 case "cache":MaintenancePanel(body);SettingRow(body,L("Backup & restore","پشتیبان‌گیری و بازیابی"),"›",()=>Enter(new Place("backup")));break;
 // The VPN tab returns here, so its buttons skip the SettingsOption restyling below.
 case "vpn":VpnContent(body);return frame;
 case "accounts":AccountPanel(body);break; // After all feature entries; account and legal material are last.
 }
 // Only buttons that are direct children of body are restyled; buttons nested inside panels keep
 // their own style.
 foreach(var button in body.Children.OfType<Button>())
  button.Style=(Style)home.FindResource("SettingsOption"); // The stylesheet, not a standard button control, exclusively draws options.
 return frame;
}
/// <summary>
/// GetProperty returns null for a missing property, so SetValue then throws.
/// </summary>
private static void SetValue(object o,string key,object value)=>o.GetType().GetProperty(key).SetValue(o,value);
private Grid AccountForm(string id)
{
 // An empty id opens the form in add mode.
 var p=Page("SETTINGS  /  SETUP",id==""?"Add playlist":"Edit playlist",out var body);
 var existing=ListIn(body);var a=Items(Prop(RelayHost.OriginalState??State,"Accounts")).FirstOrDefault(x=>Txt(x,"Id")==id);
 // An edit for an unknown account, or one the provider panel does not allow this user to edit,
 // shows the setup choice instead of the form.
 if(id!=""&&(a==null||!ProviderPanel.UserCanEdit(ReadBindings(),id,Prop(a,"PanelManaged") is bool managedAccount&&managedAccount)))return SetupChoice("edit");
 var cfg=Prop(a,"Settings");
 var name=Input(existing,"Playlist name",Txt(a,"Name"));existing.Children.Add(Text("Account type",14,"#D9A7B7",false));
 // A portal marker in M3uUrl selects MAG (2). A new account gets Xtream (1) only when the current
 // tab is "xtream", otherwise M3U (0). An existing one with an empty M3uUrl gets Xtream, otherwise
 // M3U.
 var type=new ComboBox{ItemsSource=new[]{"M3U","Xtream","Stalker / MAG"},SelectedIndex=StalkerPortal.IsMarker(Txt(cfg,"M3uUrl"))?2:(a==null?trail.Now.Tab=="xtream":Txt(cfg,"M3uUrl")=="")?1:0,MinHeight=34};
 existing.Children.Add(type);var m3=new StackPanel();
 existing.Children.Add(m3);var m3u=Input(m3,"Playlist URL",Txt(cfg,"M3uUrl"));var xt=new StackPanel();
 existing.Children.Add(xt);
 // A bound DNS code for this id takes precedence over the stored server URL.
 var server=Input(xt,"Server URL or six-digit DNS code",ReadBindings().Codes.GetValueOrDefault(id)??Txt(cfg,"ServerUrl"));
 var user=Input(xt,"Username",Txt(cfg,"Username"));
 var pass=Secret(xt,"Password",Txt(cfg,"Password"));
 // MAG gets its own portal URL and MAC address fields, apart from the M3U/Xtream controls.
 var mag = new StackPanel();
 existing.Children.Add(mag);
 bool magExisting = StalkerPortal.IsMarker(Txt(cfg, "M3uUrl"));
 // For MAG accounts the stored ServerUrl and Username hold the portal URL and MAC, so they are
 // prefilled only when the marker is present.
 var portalUrl = Input(mag,"Portal URL",magExisting?Txt(cfg,"ServerUrl"):"");var mac=Input(mag,"MAG MAC address",magExisting?Txt(cfg,"Username"):"");
 void refresh()
 {
  // Visibility alone can move fields but is not a strict form contract;
  // hidden controls, including their values, are excluded from validation and save.
  m3.Visibility=type.SelectedIndex==0?Visibility.Visible:Visibility.Collapsed;
  xt.Visibility=type.SelectedIndex==1?Visibility.Visible:Visibility.Collapsed;
  mag.Visibility=type.SelectedIndex==2?Visibility.Visible:Visibility.Collapsed;
  // Every input is re-enabled on each switch, so only panel visibility separates the three account
  // types.
  m3u.IsEnabled=xt.IsEnabled=portalUrl.IsEnabled=mac.IsEnabled=pass.IsEnabled=true;
 }
 // Called once before subscribing so the initial type already shows the right panel.
 refresh();
 type.SelectionChanged+=delegate{refresh();};
 var epg=Input(existing,"EPG URL (optional)",Txt(cfg,"EpgUrl"));
 var result=Text("",14,"#F383A7",false);existing.Children.Add(result);
 // The form keeps its state in PlaylistEditor, the closure its locals describe: its save resolves a
 // DNS code through the provider panel, writes the portal marker for MAG and commits the session.
 var editor=new PlaylistEditor{id=id,owner=this,p=existing,result=result,type=type,m3uFields=m3,xtreamFields=xt,portalFields=mag,server=server,user=user,pass=pass,m3u=m3u,portalUrl=portalUrl,mac=mac,epg=epg,name=name,account=a,cfg=cfg};
 existing.Children.Add(Choice("Save playlist",editor.SavePlaylistAsync));
 // Removal is offered only when an existing account was found.
 if(a!=null)existing.Children.Add(Choice("Remove playlist",editor.RemovePlaylist));
 return p;
}
private object NewSession()
{
 // The type is resolved by name from State's assembly with throwOnError set, and constructed with
 // State as its only argument.
 return Activator.CreateInstance(State.GetType().Assembly.GetType("PrilaTra.Core.AccountEditingSession", true), new[] { State });
}
private void Commit(object session)
{
 // The accounts, selection and current account are captured before ApplyTo, so a failure can
 // restore exactly these three values.
 object preview=State, oldAccounts=Prop(preview,"Accounts"), oldSelected=Selected, oldAccount=Prop(preview,"Account");
 try{
 Call(session,"ApplyTo",new object[]{preview});
 SaveNative();
 }
 catch{
 // Preview is transactional: a denied or failed write never leaves a newly
 // added, modified, or removed playlist visible as if it were durable.
 SetValue(preview,"Accounts",oldAccounts);SetValue(preview,"SelectedAccountId",oldSelected);SetValue(preview,"Account",oldAccount);throw;
 }
 // When logged in, the window's private session is replaced by one built from the updated State,
 // then its list is refreshed and the new session's selected id reselected.
 if(login)
 {
 var atField=window.GetType().GetField("_session",BindingFlags.NonPublic|BindingFlags.Instance);
 object restored=NewSession();
 atField.SetValue(window,restored);Call(window,"RefreshAccountsList");Call(window,"SelectAccount",new object[]{Txt(restored,"SelectedId")});
 }
 snapshot="";
}
private static Viewbox SettingSymbol(string key,double size,string color)
{
 var canvas=new Canvas{Width=24,Height=24};
 // Unknown keys draw the "setup" path; the 24-unit canvas is scaled by the Viewbox to the
 // requested size.
 canvas.Children.Add(new System.Windows.Shapes.Path{Data=Geometry.Parse(SettingsPaths.GetValueOrDefault(key,SettingsPaths["setup"])),Stroke=Brush(color),StrokeThickness=1.8,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round});
 // Not hit-testable, so clicks on the icon reach the button that hosts it.
 return new Viewbox{Child=canvas,Width=size,Height=size,VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false};
}
private static string RowSymbol(string name)
{
 // Tests run in order and the first match wins, so "Delete playlist" maps to "cache" rather than
 // "categories", and "Lock folder" to "parental".
 string text=name.ToLowerInvariant();
 if(text.Contains("language")||text.Contains("زبان"))return"globe";
 if(text.Contains("interface")||text.Contains("حالت نمایش"))return"display";
 if(text.Contains("subtitle")||text.Contains("زیرنویس"))return"player";
 if(text.Contains("delete")||text.Contains("clear")||text.Contains("حذف"))return"cache";
 if(text.Contains("add")||text.Contains("افزودن"))return"add";
 if(text.Contains("hide")||text.Contains("پنهان"))return"hide";
 if(text.Contains("order")||text.Contains("ترتیب"))return"order";
 if(text.Contains("mac address"))return"accounts";
 if(text.Contains("transfer"))return"transfer";
 if(text.Contains("lock")||text.Contains("pin"))return"parental";
 if(text.Contains("folder")||text.Contains("playlist"))return"categories";
 return"setup";
}
/// <summary>
/// Every label resolves to its English text.
/// </summary>
private string L(string en,string fa)=>en;
private static T Next<T>(T value,params T[] choices)
{int i=Array.IndexOf(choices,value);return choices[(i+1)%choices.Length];}
private static bool SettingsStage(string what)=>what is "manage-playlists" or "account-transfer" or "accountform" or "device-access" or "channel-locks" or "settings-favorites" or "setup-choice" or "folder-setup" or "playdefaults" or "backup";
/// <summary>
/// True only while a settings page is in the trail and the current page is settings or one of its
/// sub-stages.
/// </summary>
private bool UnderSettings=>trail.Items.Any(t=>t.Page=="settings")&&(trail.Now.Page=="settings"||SettingsStage(trail.Now.Page));
/// <summary>
/// Steps back until the settings page is reached or Back fails, then also leaves settings itself
/// before showing home.
/// </summary>
private void CloseSettings(){while(trail.Now.Page!="settings"&&trail.Back()){}if(trail.Now.Page=="settings")trail.Back();ShowHome();}
private static bool SettingsArrowBelongsToControl(IInputElement focused)
=>focused is TextBoxBase or PasswordBox or ComboBox or Slider or ButtonBase {DataContext:ManagedCategory};
private static bool FocusSettingsSection(Button section)
{
 if(!section.IsVisible||!section.IsEnabled)return false;
 // The section is scrolled into view only when focus actually moved.
 bool focused=section.Focus();if(focused)section.BringIntoView();return focused;
}
private bool FocusSettingsRailFromContent()
{
 // Finds the frame through the SettingsFrameParts tag SettingsFrame stores on its root.
 var value=Logical(home.Deck).OfType<FrameworkElement>().FirstOrDefault(v=>v.Tag is Skin.SettingsFrameParts)?.Tag as Skin.SettingsFrameParts;
 // Does nothing when focus is already inside the selected section button.
 return value!=null&&!value.SectionButton.IsKeyboardFocusWithin&&FocusSettingsSection(value.SectionButton);
}
private bool FocusSettingsContent(Grid region)
{
 // Content is the child in grid column 1; the rail sits in column 0.
 var content=region.Children.OfType<FrameworkElement>().FirstOrDefault(v=>Grid.GetColumn(v)==1);if(content==null)return false;
 var focus=Logical(content).OfType<Control>().FirstOrDefault(v=>(v is ButtonBase or TextBoxBase or PasswordBox or ComboBox or Slider or ListBox)&&v.Focusable&&v.IsVisible&&v.IsEnabled);
 if(focus==null||!focus.Focus())return false;
 focus.BringIntoView();return true;
}
private Grid SettingsFrame(string tab,out StackPanel body)
{
 // An unknown tab selects index 0, which also decides the header text and the focused section.
 int selected=Math.Max(0,Array.FindIndex(settingTabs,t=>t.Tab==tab));
 // No backdrop wash: a plain black background shows behind the frame.
 var parent=new Grid{Background=Brushes.Black};
 parent.RowDefinitions.Add(new RowDefinition(){Height=GridLength.Auto});parent.RowDefinitions.Add(new RowDefinition(){Height=new GridLength(1,GridUnitType.Star)});
 // Draggable top bar (close + title).
 var top=new DockPanel{Margin=new Thickness(14,8,14,12),Background=Brushes.Transparent};top.MouseLeftButtonDown+=DragHeader;parent.Children.Add(top);
 var close=new Button{Content=SettingSymbol("close",20,"#FFFFFF"),Style=(Style)home.FindResource("SettingsClose"),Width=40,Height=40,ToolTip="Close settings"};
 AutomationProperties.SetName(close,"Close settings");close.Click+=delegate{CloseSettings();};DockPanel.SetDock(close,Dock.Right);top.Children.Add(close);
 var title=Text("Settings",28,"#FFFFFF",true);top.Children.Add(title);
 // Split region: section list on the left, content on the right.
 var region=new Grid{Margin=new Thickness(12,0,12,10)};Grid.SetRow(region,1);parent.Children.Add(region);
 var left=new ColumnDefinition{Width=new GridLength(230)};region.ColumnDefinitions.Add(left);region.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
 var sections=new Grid{Focusable=false,FocusVisualStyle=null,Background=Brushes.Black,Margin=new Thickness(0,0,14,0)};region.Children.Add(sections);
 var sectionList=new StackPanel();sections.Children.Add(Scroll(sectionList));AutomationProperties.SetName(sections,"Settings section list");
 var buttons=new List<Button>();
 foreach(var entry in settingTabs)
 {
  // DockPanel reserves real icon space beside the label.
  var grid=new DockPanel();
  // Decorative vector; the button below carries the section name.
  var icon=SettingSymbol(entry.Tab=="setup"?"globe":entry.Tab=="player"?"play":entry.Tab=="fast"?"speed":entry.Tab=="parental"?"shield":entry.Tab,18,"#CB9AAB");icon.Margin=new Thickness(0,0,10,0);DockPanel.SetDock(icon,Dock.Left);grid.Children.Add(icon);
  var label=Text(entry.Name,15,"#F5EDF0",entry.Tab==tab);label.TextWrapping=TextWrapping.NoWrap;label.TextTrimming=TextTrimming.CharacterEllipsis;grid.Children.Add(label);
  // Only the current tab's button gets the focus brush, and only its label is drawn bold.
  var button=new Button{Content=grid,Tag=entry.Tab,Style=WallStyle("FolderAction"),MinHeight=42,Padding=new Thickness(12,3,12,3),Margin=new Thickness(0),HorizontalContentAlignment=HorizontalAlignment.Stretch,Background=entry.Tab==tab?(Brush)home.FindResource("ReferenceFocusBrush"):Brushes.Black,BorderThickness=new Thickness(0)};
  // If focusing the reference side fails, the current place is replayed instead of the tab.
  AutomationProperties.SetName(button,entry.Name);button.Click+=delegate{if(!FocusReferenceSide(Home.Side(region)))Replay();else Replace(new Place("settings","",entry.Tab));};buttons.Add(button);sectionList.Children.Add(button);
 }
 var body1=new StackPanel{Margin=new Thickness(10,4,4,8)};body=body1;var content=Scroll(body1);Grid.SetColumn(content,1);region.Children.Add(content);
 // The buttons list has one entry per tab in order, so buttons[selected] is the current section.
 parent.Tag=new Skin.SettingsFrameParts(region,content,buttons[selected]);
 body.Children.Add(Text(settingTabs[selected].Name,19,"#EB739B",true));
 // Keys are ignored unless a section button holds focus.
 sections.PreviewKeyDown+=delegate(object _,KeyEventArgs e)
 {
  // Left/Right moves between sections; Up/Down is swallowed so the selected row stays put.
  int index=Array.FindIndex(buttons.ToArray(),n=>n.IsKeyboardFocusWithin);if(index<0)return;int next=index;
  if(e.Key==Key.Left||e.Key==Key.Right){e.Handled=true;next=index+(e.Key==Key.Left?-1:1);}
  else if(e.Key==Key.Up||e.Key==Key.Down)e.Handled=true;
  // At either end the key is still marked handled, but focus stays where it is.
  if(next!=index&&next>=0&&next<buttons.Count)buttons[next].Focus();
 };
 // Right moves to the last option of the content, unless the focused control takes the arrow.
 content.PreviewKeyDown+=delegate(object _,KeyEventArgs e){if(e.Key!=Key.Right||SettingsArrowBelongsToControl(Keyboard.FocusedElement))return;var value=FocusableControls(content).LastOrDefault();if(value!=null){e.Handled=true;value.Focus();}};
 // SplitRegions is queued at Input priority after each size change and after load, so it runs once
 // layout has settled.
 region.SizeChanged+=delegate{region.Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(SplitRegions));};
 parent.Loaded+=delegate{region.Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(SplitRegions));};
 return parent;
}
}
