/*
 * Handles the viewer-side content report and the parental PIN and lock screens. ReportState.Status
 * either asks a report service for the state of an existing report or sends a new one, then shows
 * the result in the dialog. A generation counter and the busy flag make sure only the newest
 * request changes that text. PinKeys fills in the on-screen PIN prompt from a dispatcher callback
 * that PinProbe.Type queues, and reports any failure back to Skin. ParentRail holds the parental
 * settings actions, and FolderLocks builds the list of folder lock rows and saves lock changes to
 * skin.options.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ImgBrush = System.Windows.Media.ImageBrush;
using XCursors = System.Windows.Input.Cursors;
namespace PrilaTra{internal sealed partial class Skin{
private sealed partial class ReportState{
/// <summary>
/// Does nothing while the dialog is closed or a request is already running. Each call bumps
/// generation, so a response is ignored if a newer call started after it.
/// </summary>
async Task Status(bool submit){if(!Live()||busy)return;
    var generation=++this.generation;busy=true;Render();again.IsEnabled=false;
    try{
    using var client=RelayCore.Client();
    // The linked source is cancelled when the dialog's lifetime ends or after 20 seconds,
    // whichever happens first.
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(this.life);
    timeout.CancelAfter(TimeSpan.FromSeconds(20));
    var path="https://api.player-reports.example/v1/provider/reports";
    // A status query sends every identifier as an escaped query parameter. A submit posts to the
    // bare reports path and puts the data in the JSON body.
    if(!submit)path+="/status?mac="+Uri.EscapeDataString(mac)
       +"&remote_config_id="+Uri.EscapeDataString(owner)+"&content_kind="+Uri.EscapeDataString(kind)
       +"&content_remote_id="+Uri.EscapeDataString(remote);
    using var request=new HttpRequestMessage(submit?HttpMethod.Post:HttpMethod.Get,path);
    request.Headers.Accept.ParseAdd("application/json");
    request.Headers.UserAgent.ParseAdd("GALRETO-Player-Windows/1.1.48");
    // Each checked field is matched by index to reasons, so fields and reasons must stay in the
    // same order. When nothing is checked the early return below still runs finally, which clears
    // busy.
    if(submit){var issues=fields.Select((f,i)=>f.IsChecked==true?reasons[i]:null).Where(x=>x!=null).ToArray();
        if(issues.Length==0)return;var core=RelayHost.Core;
        var context=new Dictionary<string,object>{["route"]=RouteName(core)};
        // Playback measurements are attached only when the item has an absolute Url and a sample
        // for the same scope, URL and episode was recorded less than 5 minutes ago.
        if(Uri.TryCreate(Txt(tile.Item,"Url"),UriKind.Absolute,out var mediaUri))
        {var scope=skin.DiagnosticScope(account);var episode=EpisodeFor(account,skin.EvidenceAccountScope(account),tile);
            var evidenceKey=SourceKey(scope,mediaUri,episode?.Identity??"");
            if(skin.mediaResults.TryGetValue(evidenceKey,out var evidence)&&
               DateTimeOffset.Now-evidence.At<TimeSpan.FromMinutes(5))
            {context["http_code"]=evidence.Sample.Code;context["bytes_read"]=evidence.Sample.Bytes;
                context["first_byte_ms"]=evidence.Sample.FirstByteMs;context["speed_mbps"]=evidence.Sample.Rate;}}
        // Looks up the panel username in RelayHost.OriginalState when that is set, and in the
        // current skin state otherwise. If no account matches, an empty string is sent.
        var panelAccount=PanelInventory(RelayHost.OriginalState??skin.State).FirstOrDefault(a=>a.Id==account);
        // The title is cut to at most 240 characters. For example, a 300-character name sends only
        // its first 240.
        var body=new{remote_config_id=owner,panel_mac=mac,panel_username=panelAccount?.User??"",
            device_type="WINDOWS",device_model=Environment.OSVersion.VersionString,app_version="1.1.48",
            content_kind=kind,content_remote_id=remote,title=tile.Name[..Math.Min(tile.Name.Length,240)],
            season=tile.Season,episode=tile.Episode,issue_codes=issues,note=notes.Text.Trim(),
            app_state_context=context,schema_version=48};
        request.Content=new StringContent(JsonSerializer.Serialize(body),Encoding.UTF8,"application/json");}
    // Reads only the headers at first. The body is loaded below with a size cap and the same
    // timeout.
    using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
    if(!Live()||generation!=this.generation)return;
    // For a status query, 204 or 404 means no report exists. This is shown as a plain message
    // rather than treated as an error.
    if(!submit && response.StatusCode is System.Net.HttpStatusCode.NoContent or System.Net.HttpStatusCode.NotFound)
    {hasOpenReport=false;status.Text=skin.L("No report on file.","گزارشی ثبت نشده است.");return;}
    response.EnsureSuccessStatusCode();
    // Buffering with a 64 KB limit makes an oversized body fail before it is parsed.
    await response.Content.LoadIntoBufferAsync(1024*64).WaitAsync(timeout.Token);
    var read=await response.Content.ReadAsByteArrayAsync(timeout.Token);using var document=JsonDocument.Parse(read);
    var root=document.RootElement;var state=S(root,"status").ToUpperInvariant();
    if(!Live())return;
    // An empty status after a submit counts as an open report. For example, a POST that returns {}
    // gives "Submitted" and hasOpenReport true, while a GET that returns {} gives "Unknown" and
    // false.
    hasOpenReport=state is "NOT_READ" or "READ" or "CHECKING"||submit&&state=="";
    var label=state switch{"NOT_READ"=>"Not read","READ"=>"Read","CHECKING"=>"Checking",
        "FIXED"=>"Fixed",_=>submit?"Submitted":"Unknown"};
    // provider_message takes priority. The generic message field is used only when it is empty,
    // and the text is cut to 600 characters.
    var message=S(root,"provider_message");if(message=="")message=S(root,"message");
    status.Text=label+(message.Length>0?" · "+message[..Math.Min(message.Length,600)]:"");
    }catch when(!life.IsCancellationRequested)
    {status.Text=skin.L("Could not confirm the report status.","تأیید وضعیت گزارش ممکن نشد.");}
    catch(OperationCanceledException){}
    finally{if(!life.IsCancellationRequested)
     {busy=false;again.IsEnabled=true;Render();}}
}}
#region parental PIN UI
/// <summary>
/// wins holds the number of application windows expected while the PIN prompt is open.
/// </summary>
private sealed class PinProbe{public Skin skin;public int wins;public PinProbe(){}

/// <summary>
/// Run is queued at Input priority, so it runs after the PIN dialog has been shown and laid out.
/// </summary>
internal void Type(bool setup,string digits,bool cancel=false){var a=new PinKeys();a.probe=this;
        a.cancel=cancel;a.digits=digits;a.setup=setup;skin.window.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            new Action(a.Run));}

    /// <summary>
    /// Matches the button by its localized automation name, so the Continue text must stay in step
    /// with skin.L.
    /// </summary>
    internal bool IsContinue(Button x)
    {return x.IsVisible&&AutomationProperties.GetName(x)==skin.L("Continue","ادامه");}

    }private sealed class PinKeys{public bool cancel;public string digits;public bool setup;public PinProbe probe;public PinKeys(){

}internal void Run(){try{var box=Logical(probe.skin.root).OfType<PasswordBox>()
                .Single(x=>AutomationProperties.GetName(x)=="Parental PIN"&&x.IsVisible);
            // Single and First throw when the expected controls are missing or ambiguous. The
            // catch below records that error.
            var button=Logical(probe.skin.root).OfType<Button>().First(probe.IsContinue);
            // Another window opening during PIN entry counts as a failure.
            if(Application.Current.Windows.Count!=probe.wins)throw new Exception("PIN opened a second window");
            if(cancel){probe.skin.cancelPin?.Invoke();return;}
            box.Password=digits;Click(button);
            // During setup the same digits are entered a second time for the confirm step.
            if(setup){box.Password=digits;Click(button);}
        }catch(Exception e){probe.skin.proofPinError=e;probe.skin.cancelPin?.Invoke();}
    }}
private sealed class ParentRail{public Skin skin;public WrapPanel rail;public bool has;public ParentRail(){

}internal void Add(string title,Action hit){var b=skin.Choice(title,hit);b.Margin=new(0,0,7,4);
               b.MinWidth=96;b.HorizontalContentAlignment=HorizontalAlignment.Center;
               rail.Children.Add(b);}

    internal void OpenLocks()
    {skin.parentAdmin=true;skin.Enter(new("channel-locks",""));}

    internal void SetPin()
    {if(has&&!skin.AskPin())return;if(skin.PinEntry(true)){skin.folderGrants.Clear();
            skin.channelGrants.Clear();skin.unlocked.Clear();OpenLocks();}}

    internal void EditLocks()
    {if(skin.AskPin())OpenLocks();}

    internal void ClearPin()
    {if(MessageBox.Show(skin.window,skin.L("Remove the PIN and its playlist, channel and favorite-folder locks?",
            "رمز و قفل پلی‌لیست‌ها، پوشه‌ها، کانال‌ها و علاقه‌مندی‌ها برداشته شوند؟"),
           "PrilaTra",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return;
        // Takes a JSON copy of the options first, so the previous locks can be restored if saving
        // fails.
        var previous=JsonSerializer.Serialize(skin.options);
        try{skin.options.ClearPin();skin.options.Save();}
        catch(Exception e)
        {skin.options=JsonSerializer.Deserialize<Options>(previous);
            Hook.Log("PARENT_PIN_CLEAR_FAILED "+e.GetBaseException().GetType().Name);
            skin.Message(skin.L("Could not save the PIN reset. Existing locks were kept.",
                "حذف رمز ذخیره نشد. قفل‌های قبلی حفظ شدند."));return;}
        // Runs only after a successful save. It drops every grant, the admin state and the PIN
        // attempt counters, and clears snapshot.
        skin.unlocked.Clear();skin.folderGrants.Clear();skin.channelGrants.Clear();skin.favoriteGrants.Clear();
        skin.parentAdmin=false;skin.parentVisit="";pinFails=0;pinNext=0;skin.snapshot="";
        skin.ShowHome();}}
#endregion
private sealed partial class FolderLocks{public Skin skin;public Place p;public Button back;public string section;
    public CancellationToken ct;public StackPanel rows;public Grid area;public FolderLocks(){}

    internal bool FavoriteAllowed(object item)
    {return skin.FavoriteSourceAllowed(Txt(item,"Id"));}

    /// <summary>
    /// Removing the place from unlocked makes a new lock take effect at once, without waiting for
    /// the next session.
    /// </summary>
    internal void SetLocked(bool on)
    {if(on)skin.options.Locked.Add(p.Id);else skin.options.Locked.Remove(p.Id);
        skin.unlocked.Remove(p.Id);skin.options.Save();skin.snapshot="";}

    internal void FocusBack(object sender,RoutedEventArgs e)
    {back.Focus();}

    internal void Reload()
    {Loader();}

    internal void Folders(List<string> names,List<ProviderFolder> cats,string note)
    {var view=new FolderLockRows();view.Owner=this;rows.Children.Clear();
        Hint(rows,skin.L("Checked folders require the PIN. Automatic adult locks stay selected.",
            "پوشه‌های انتخاب‌شده با رمز باز می‌شوند. قفل خودکار پوشه‌های بزرگسال قابل برداشتن نیست."));
        if(note!=null)Hint(rows,skin.L("Saved folders","پوشه‌های ذخیره‌شده")+" · "+note);
        if(names.Count==0){Hint(rows,skin.L("No saved folders for this section.","در این بخش پوشه‌ای ذخیره نشده است."));return;}
        // The lookup groups provider folders by name, ignoring case, so folders whose names differ
        // only by case end up under one key.
        view.byName=cats.ToLookup(c=>c.Name,StringComparer.OrdinalIgnoreCase);
        var all=names.Select(FolderRow).ToArray();
        view.editable=all.Where(f=>f.Editable).ToArray();
        view.bulk=skin.CatalogButton("",null);
        // The bulk toggle is added only when at least one row can be edited.
        if(view.editable.Length!=0){view.UpdateBulk();view.bulk.Click+=view.ToggleAll;rows.Children.Add(view.bulk);}
        var list=new ListBox{ItemsSource=all,Background=Brush("#0C0D13"),BorderThickness=new(0),
            HorizontalContentAlignment=HorizontalAlignment.Stretch,
            ItemContainerStyle=(Style)skin.SettingsResources["CategoryContainer"],
            ItemTemplate=(DataTemplate)skin.SettingsResources["ParentalFolderLine"]};
        ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list,ScrollBarVisibility.Hidden);
        VirtualizingPanel.SetIsVirtualizing(list,true);
        VirtualizingPanel.SetVirtualizationMode(list,VirtualizationMode.Recycling);
        AutomationProperties.SetName(list,"Parental folders");
        // One bubbling Click handler on the list serves the buttons of every row, including row
        // containers that are recycled during scrolling.
        list.AddHandler(ButtonBase.ClickEvent,new RoutedEventHandler(view.RowClick));
        Row(area,list,3,0);}

    internal bool IsLocked(string name)
    {return skin.options.LockedFolders.Contains(ParentalPolicy.Folder(p.Id,section,name));}

    internal ParentFolderRow FolderRow(string name)
    {return new ParentFolderRow(name,IsLocked(name),skin.L);}}
}}
