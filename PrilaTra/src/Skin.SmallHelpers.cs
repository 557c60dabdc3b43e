/*
 * Helpers for the Skin window: switching from the home page into the player, finding controls by
 * automation name or id, waiting on a polled condition, rendering controls to bitmaps to check
 * pixels or colours, formatting times and sizes, and holding browse rows behind a one-shot ready
 * signal. The lookup and check helpers throw instead of returning a failure, and the waits poll
 * with fixed delays until an attempt limit. RevealPlayer and PlayLive share the livePreview flag,
 * which keeps a live-pane start from leaving home.
 */
using LibVLCSharp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PrilaTra;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SKey = System.Windows.Input.Key;

namespace PrilaTra;
sealed partial class Skin{
/// <summary>
/// When leaving home, the pending page request is cancelled, the snapshot refresh stopped, the root
/// margin and each saved visibility in hidden put back, and hidden emptied so a later reveal does
/// not apply them again.
/// </summary>
private void RevealPlayer(){if(livePreview)return;if(onHome){pageRequest?.Cancel();snapshotRefresh.Stop();root.Margin=margin;foreach(var x in hidden)x.Key.SetCurrentValue(UIElement.VisibilityProperty,x.Value);hidden.Clear();}
// Entering window fullscreen is skipped when native video fullscreen is on; home is collapsed and
// onHome cleared only after the tools are started.
fromPlayer=true;StartTools();if(playerBack!=null)playerBack.Visibility=Visibility.Visible;if(!NativeVideoFullscreen)Call(window,"EnterFullScreen");home.Visibility=Visibility.Collapsed;onHome=false;}
/// <summary>
/// A pick in the live list plays in the live pane: PlayTile's gates and start, while the reveal is
/// held back so the page, and the pane its cancellation would close, stay on home.
/// </summary>
private void PlayLive(Tile tile){livePreview=true;try{PlayTile(tile);}finally{livePreview=false;}}
/// <summary>
/// True only while PlayLive's call runs; the finally block resets it even when PlayTile throws.
/// </summary>
bool livePreview;
/// <summary>
/// Shows the text on one line, trimmed with an ellipsis, while the tooltip keeps the full value.
/// </summary>
internal static void ButtonLabel(Button button,string value){button.Content=new TextBlock{Text=value,TextWrapping=TextWrapping.NoWrap,TextTrimming=TextTrimming.CharacterEllipsis,TextAlignment=TextAlignment.Center};button.ToolTip=value;}
/// <summary>
/// Reads activeTune with a volatile read, so a value written on another thread is seen.
/// </summary>
bool TuneArmed()=>Volatile.Read(ref activeTune)!=null;
/// <summary>
/// Single throws unless exactly one TextBlock named "Catalog page" exists.
/// </summary>
private string ResultState()=>Logical(home.Deck).OfType<TextBlock>().Single(t=>AutomationProperties.GetName(t)=="Catalog page").Text;
/// <summary>
/// With no selection the list itself takes focus. Otherwise the item is scrolled into view and
/// layout updated so its row container exists before it is looked up.
/// </summary>
internal static bool Focus(ListBox list){if(list.SelectedItem==null)return list.Focus();var item=list.SelectedItem is{}s?s:null;if(item==null)return false;list.ScrollIntoView(item);list.UpdateLayout();return list.ItemContainerGenerator.ContainerFromItem(item)is ListBoxItem row&&row.Focus();}
/// <summary>
/// Picks a random host, or null when the list is empty.
/// </summary>
internal static Uri? PrimaryDns(List<Uri>hosts){return hosts.Count==0?null:hosts[Random.Shared.Next(hosts.Count)];}
/// <summary>
/// Polls up to 400 times at 30 ms, about 12 seconds, then throws with the message.
/// </summary>
internal static async Task Completion(Func<bool>ready,string message){for(int i=0;i<400;i++){if(ready())return;await Task.Delay(30);}throw new Exception(message);}
internal static void WriteFavouriteAction(Button row,string label)
{
// Single requires exactly one menu item with this header; the click is raised as a routed event.
var item=row.ContextMenu.Items.OfType<MenuItem>().Single(m=>Equals(m.Header,label));
item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent,item));
}
private static string CachePath(string key,string legacyRoot)=>Path.Combine(legacyRoot,ProtectedRecent.Hash(key)+".img");
/// <summary>
/// "Episode" or "Series" map to "series", "Movie" to "movies", and any other kind, null included,
/// to "live".
/// </summary>
internal static string HistoryKind(HistoryEntry r)=>r.Kind is "Episode"or"Series"?"series":r.Kind=="Movie"?"movies":"live";
private static void Attach(FrameworkElement x,int row,int col,Panel area,int span=1)
{x.Margin=new Thickness(0);Grid.SetRow(x,row);Grid.SetColumn(x,col);Grid.SetColumnSpan(x,span);area.Children.Add(x);}
/// <summary>
/// Vertical extent relative to root: a top of 120 and a height of 40 give (120, 160).
/// </summary>
private ValueTuple<double,double>Span(FrameworkElement el){double top=el.TranslatePoint(new Point(0,0),root).Y;return new(top,top+el.ActualHeight);}
/// <summary>
/// Tolerance is 1.1 pixels: 10.0 against 11.1 is near, against 11.2 is not.
/// </summary>
internal static bool Near(double left,double origin)=>Math.Abs(left-origin)<=1.1;
private double Left(FrameworkElement el)
{var point=el.TranslatePoint(new Point(),home);return point.X;}
private Rect Box(FrameworkElement element)
{
    var point=element.TranslatePoint(new Point(),root);
    return new Rect(point,element.RenderSize);
}
private static string Member(string key,JsonElement obj)
{
    // Returns "" when the key is missing, its value is not a string, or the string is null.
    JsonElement property;return obj.TryGetProperty(key,out property)&&property.ValueKind==JsonValueKind.String?property.GetString()??"":"";
}
private async Task<Button>WaitForTile(string text)
{
    // Up to 450 tries at 100 ms, about 45 seconds, for a visible tile whose Name or Show equals
    // the text.
    for(int attempt=0;attempt<450;attempt++)
    {
        var found=WalkVisual(home.Deck).OfType<Button>().FirstOrDefault(b=>b.IsVisible && b.Tag is Tile t && (t.Name==text || t.Show==text));
        if(found!=null)return found;
        await Task.Delay(100);
    }
    throw new Exception("Catalog tile missing: "+text);
}
private Button ActionVisual(string icon,string en,string fa,Action action)
{
    string label=L(en,fa);
    var button=ActionButton(label,action);button.Style=PlayerStyle("PlayerTransport");button.Margin=new Thickness(1,0,1,0);Face(button,icon,label);
    galretoActions.Children.Add(button);
    return button;
}
private void Fit()
{
    // 9.5% of the window height, clamped to 57 to 78: 800 gives 76, and 500 gives 47.5, raised to
    // 57.
    galretoActions.Height=Math.Clamp(window.ActualHeight*0.095,57,78);
}
private void ApplyTrackPreference(bool audio,TrackChoice? pref,ref bool set,LibVLCSharp.Shared.MediaPlayer player)
{
    // Returns without setting the flag when there is no preference, it is already applied, or no
    // tracks are listed yet, so a later call can retry.
    if(pref==null||set)return;var tracks=Tracks(player,audio);if(tracks.Count==0)return;
    var match=PlayerPrefs.Resolve(pref,tracks,!audio);if(match is not int chosen)return;
    // The flag is set only if the chosen track is current or selecting it succeeds, and more than
    // 4 seconds have passed since playbackSeen; otherwise later calls try again.
    int current=Track(player,audio);if((current==chosen||SelectTrack(player,audio,chosen))&&DateTime.UtcNow-playbackSeen>TimeSpan.FromSeconds(4))set=true;
}
/// <summary>
/// Negative input counts as zero; from one hour up, hours are shown: 3725000 gives "1:02:05", 65000
/// gives "1:05".
/// </summary>
internal static string Time(long ms){var value=TimeSpan.FromMilliseconds(Math.Max(0,ms));return value.ToString(ms>=3600000?@"h\:mm\:ss":@"m\:ss");}
private void Bounds(object s,EventArgs e){PlaceTools();}
private void Resize(object s,SizeChangedEventArgs e){PlaceTools();}
private Button ToolsButton(FrameworkElement detail,string id)
{
    detail.UpdateLayout();
    return Logical(detail).OfType<Button>().First(b=>AutomationProperties.GetAutomationId(b)==id);
}
private void ToolsProof(FrameworkElement detail,string name)
{
    // Screenshots are written only when GALRETO_UI_PROOF names a folder and the tools sheet exists.
    string? folder=Environment.GetEnvironmentVariable("GALRETO_UI_PROOF");
    if(string.IsNullOrWhiteSpace(folder)||toolsSheet==null)return;
    Directory.CreateDirectory(folder);detail.UpdateLayout();
    // Bitmap size is the sheet's size rounded up to whole pixels at 96 DPI.
    var bitmap=new RenderTargetBitmap((int)Math.Ceiling(toolsSheet.ActualWidth),(int)Math.Ceiling(toolsSheet.ActualHeight),96,96,PixelFormats.Pbgra32);
    bitmap.Render(toolsSheet);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
    using var stream=File.Create(Path.Combine(folder,name+".png"));encoder.Save(stream);
}
internal static void CheckButtonColor(Button button,string color)
{
    // The template is applied first so its Label part can be found; anything but a solid brush of
    // exactly this colour throws.
    button.ApplyTemplate();var label=button.Template.FindName("Label",button) as TextBlock;
    if(label?.Foreground is SolidColorBrush brush&&brush.Color==(Color)ColorConverter.ConvertFromString(color))return;
    throw new Exception("Player option contrast: "+AutomationProperties.GetAutomationId(button));
}
private static void RenderFrame(FrameworkElement panel)
{
    // Lays the panel out at the fixed 64 by 24 size that CheckFrame renders.
    panel.Measure(new Size(64,24));panel.Arrange(new Rect(0,0,64,24));panel.UpdateLayout();
}
private static void CheckFrame(bool rails,FrameworkElement panel)
{
    var rendered=new RenderTargetBitmap(64,24,96,96,PixelFormats.Pbgra32);rendered.Render(panel);
    var pixels=new byte[64*24*4];rendered.CopyPixels(pixels,64*4,0);
    for(int y=0;y<24;y++)for(int x=0;x<64;x++)
    {
        // Pbgra32 stores four bytes per pixel; with rails the top and bottom rows must be white
        // and all others black, and every pixel must be opaque.
        int o=(y*64+x)*4;byte expected=(rails&&(y==0||y==23))?(byte)255:(byte)0;
        if(pixels[o]!=expected||pixels[o+1]!=expected||pixels[o+2]!=expected||pixels[o+3]!=255)throw new Exception($"Unexpected independent frame pixel at ({x},{y}).");
    }
}
internal static string Time(DateTimeOffset when)=>when.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz",CultureInfo.InvariantCulture);
internal static string Duration(long? n)=>n is {}v?v+" ms":"Not measured";
/// <summary>
/// Divides by 1048576, one MiB: 5242880 bytes give "5.00 MiB".
/// </summary>
internal static string FriendlyBytes(long bytes)=>(bytes/1048576.0).ToString("0.00")+" MiB";
private ListBox NamedList(string name)=>Logical(home.Deck).OfType<ListBox>().Single(x=>AutomationProperties.GetName(x)==name);
internal static void Send(ListBox from,SKey key,ListBox to)
{
    // Raises a preview key-down on the selected row and throws unless it was handled and focus
    // moved into the target list.
    var item=(ListBoxItem)from.ItemContainerGenerator.ContainerFromItem(from.SelectedItem);item.Focus();
    var args=new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(item),Environment.TickCount,key){RoutedEvent=Keyboard.PreviewKeyDownEvent};
    item.RaiseEvent(args);if(!args.Handled||!to.IsKeyboardFocusWithin)throw new Exception("Cannot switch detail columns using "+key);
}
sealed record PlaylistRows(IEnumerable Items,Exception? Offline=null,bool Changed=true,string? EntityTag=null);

private sealed class BrowsePublication
{
    /// <summary>
    /// Volatile so readers on other threads see the latest rows. Ready completes on the first
    /// Offer; later Offers only replace Rows, and continuations never run inline inside Offer.
    /// </summary>
    internal volatile IEnumerable? Rows;
    internal bool ReconciliationScheduled;
    internal readonly TaskCompletionSource Ready=new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal void Offer(IEnumerable rows)
    {
        Rows=rows;Ready.TrySetResult();
    }
}
}
