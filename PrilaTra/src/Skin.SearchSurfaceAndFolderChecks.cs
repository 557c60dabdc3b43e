/*
 * Builds the catalog search screen and runs UI checks on source analysis and folder lists.
 * SearchSurface lays out a query field, a two-button mode switch, an on-screen keyboard and a
 * results grid, then wires them to a SearchEditor that holds the query state and runs searches. A
 * SearchSurfaceMemory passed in restores the last query, mode and focused result, and is updated
 * as the user types. The check methods drive the live window, wait for results, and throw an
 * exception describing the first broken expectation. The folder checks restore the list height,
 * scroll offset, cursor and keyboard mode afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using PrilaTra.Core;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Reads the remembered query, focus key and index before building anything. RestoreFocus is
    /// cleared at once, so a restore happens on the first build after it was set and not on later
    /// rebuilds. Absent memory gets a fresh instance, so clear and type still have somewhere to
    /// record state.
    /// </summary>
    private void SearchSurface(string subtitle,string narrowLabel,string wideLabel,Func<string> narrowCaption,Func<bool> canFilterWhole,Func<bool,string,bool,Action<string>,CancellationToken,Task<SearchMatches>> read,Action<object> open,Action? invalidate=null,SearchSurfaceMemory? memory=null){memory??=new SearchSurfaceMemory();var rememberedQuery=memory.Query;var rememberedKey=memory.FocusKey;int rememberedIndex=memory.FocusIndex;bool restoreResult=memory.RestoreFocus;memory.RestoreFocus=false;var body=BeginSourceSurface(L("SEARCH","جستجو"),subtitle,out var life);sourceSurface!.Background=Brushes.Black;
            var split=new Grid{Margin=new Thickness(2,5,2,3)};body.Children.Add(split);
            var editorWidth=new ColumnDefinition{Width=new GridLength(330)};split.ColumnDefinitions.Add(editorWidth);var resultWidth=new ColumnDefinition{Width=Star(1)};split.ColumnDefinitions.Add(resultWidth);
            Rows(split,Star(1),new GridLength(0));
            var editor=new Grid{Margin=new Thickness(3,0,8,0)};Rows(editor,GridLength.Auto,GridLength.Auto,GridLength.Auto,GridLength.Auto);
            var editorScroll=new ScrollViewer{Content=editor,VerticalScrollBarVisibility=ScrollBarVisibility.Hidden,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};split.Children.Add(editorScroll);
            var choices=new UniformGrid{Rows=1,Columns=2,Margin=new Thickness(3,3,3,8)};
            // box is assigned later, but the SearchEditor and the keyboard closures capture the
            // variable, not its value, so they see the real TextBox.
            TextBox box=null!;var search=new SearchEditor{owner=this,memory=memory,whole=memory.Whole,restoreResult=restoreResult,rememberedQuery=rememberedQuery,rememberedKey=rememberedKey,rememberedIndex=rememberedIndex,life=life,body=body,read=read,canFilterWhole=canFilterWhole,wideLabel=wideLabel,narrowCaption=narrowCaption,invalidate=invalidate};
            var fieldSurface=new Grid{Height=52,MaxWidth=570,Margin=new Thickness(4,6,4,4),HorizontalAlignment=HorizontalAlignment.Stretch};
            var field=new HorizontalRailBorder{Background=Brush("#150A10"),IsHitTestVisible=false};fieldSurface.Children.Add(field);
            var rail=new LinearGradientBrush{StartPoint=new(0,.5),EndPoint=new(1,.5)};rail.GradientStops.Add(new GradientStop(Color.FromRgb(96,23,47),0));rail.GradientStops.Add(new GradientStop(Color.FromRgb(171,47,91),.5));rail.GradientStops.Add(new GradientStop(Color.FromRgb(207,166,93),1));field.BorderBrush=rail;
            var fieldGrid=new Grid{Margin=new Thickness(13.5,0,5.5,0)};fieldGrid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});fieldGrid.ColumnDefinitions.Add(new(){Width=Star(1)});fieldGrid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});fieldSurface.Children.Add(fieldGrid);
            var fieldGlyph=new System.Windows.Shapes.Path{Width=20,Height=20,Stretch=Stretch.Uniform,Data=Geometry.Parse("M10 2 L12 8 L18 10 L12 12 L10 18 L8 12 L2 10 L8 8 Z M20 14 L21 17 L24 18 L21 19 L20 22 L19 19 L16 18 L19 17 Z"),Stroke=Brush("#D6AA55"),StrokeThickness=1.4,VerticalAlignment=VerticalAlignment.Center};fieldGrid.Children.Add(fieldGlyph);
            var entry=new Grid{Margin=new Thickness(8,0,6,0)};Grid.SetColumn(entry,1);fieldGrid.Children.Add(entry);
            box=new TextBox{Text=rememberedQuery,MaxLength=200,Focusable=true,VerticalContentAlignment=VerticalAlignment.Center,Padding=new Thickness(2,0,2,0),FontSize=17,BorderBrush=null!,BorderThickness=new Thickness(0),Background=Brush("#00141525"),Foreground=Brush("#FAF8FF"),CaretBrush=Brush("#FAF8FF")};
            // Enable the same Microsoft IME Arabic needs, while remaining an
            // ordinary tablet surface when no IME is present.
            InputMethod.SetIsInputMethodEnabled(box,true);AutomationProperties.SetName(box,"Catalog search query");entry.Children.Add(box);var placeholder=Text(L("Search titles and channels…","نام فیلم، سریال یا کانال…"),16,"#BBBBCC",false);placeholder.Margin=new Thickness(3,0,3,0);placeholder.VerticalAlignment=VerticalAlignment.Center;placeholder.IsHitTestVisible=false;entry.Children.Add(placeholder);
            var send=CatalogButton(L("Run search","اجرای جستجو"),null);send.Width=send.Height=38;send.Margin=new Thickness(2,0,0,0);send.Style=(Style)home.FindResource("SettingsClose");
            send.Content=new System.Windows.Shapes.Path{Data=Geometry.Parse("M12 20 V4 M5 11 L12 4 L19 11"),Stroke=Brush("#F3F1FF"),StrokeThickness=1.8,Stretch=Stretch.Uniform,Width=16,Height=18};send.IsEnabled=false;Grid.SetColumn(send,2);fieldGrid.Children.Add(send);
            Row(editor,choices,0,0);Row(editor,fieldSurface,1,0);
            var within=CatalogButton(narrowLabel,null);var all=CatalogButton(wideLabel,null);
            foreach(var mode in new[]{within,all}){mode.Style=(Style)home.FindResource("ReferenceCategoryTab");mode.MinHeight=38;mode.FontSize=14;choices.Children.Add(mode);}
            var results=new Grid{Margin=new Thickness(8,2,3,3)};Rows(results,GridLength.Auto,Star(1));Grid.SetColumn(results,1);split.Children.Add(results);
            // Side-by-side is geometry, not a mode: a narrow source window
            // keeps the same typed surfaces in one column until width returns.
            Action layout=()=>{
                // The 660 threshold is measured on the split grid itself. With a width of 700 the
                // editor spans both rows and results sit in column 1. With 500 the results column
                // width drops to zero and results move to column 0, spanning both columns, with
                // their row set to 2.
                bool wide=split.ActualWidth>=660;Grid.SetColumn(editorScroll,0);Grid.SetRowSpan(editorScroll,wide?2:1);
                Grid.SetColumn(results,wide?1:0);Grid.SetColumnSpan(results,wide?1:2);resultWidth.Width=wide?Star(1):new GridLength(0);Grid.SetRow(results,wide?0:2);};
            split.SizeChanged+=(_,_)=>layout();split.Loaded+=(_,_)=>{layout();box.Focus();Keyboard.Focus(box);};
            var state=Text("",14,"#D4D5E9",false);state.TextWrapping=TextWrapping.Wrap;state.Margin=new Thickness(6,2,6,4);AutomationProperties.SetLiveSetting(state,AutomationLiveSetting.Polite);results.Children.Add(state);
            ResultsGrid list=null!;
            // Activating a result opens its link and hides the surface. Pressing up from the first
            // row stays on row 0, and the highlighted item is recorded through search.RememberItem
            // so it can be refocused later.
            list=new ResultsGrid(this,Selected,4,"Search results",life,item=>{open(item.Link);Hide();},true){UpFromFirst=()=>list[0].Focus()};list.Highlight=search.RememberItem;
            Row(results,list,1,0);
            search.box=box;search.state=state;search.list=list;search.all=all;search.within=within;
            var scroll=new StackPanel();
            var keyboardScroll=new ScrollViewer{Content=scroll,Margin=new Thickness(4,2,4,2),VerticalScrollBarVisibility=ScrollBarVisibility.Hidden,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Visibility=Visibility.Visible};
            Row(editor,keyboardScroll,2,0);
            // An explicit searchLayoutCode wins. Otherwise a Persian menu selects FA, and any
            // other menu uses the current input language's two-letter code, upper-cased.
            string? layoutId=searchLayoutCode??(options.MenuLanguage=="فارسی"?"FA":InputLanguageManager.Current.CurrentInputLanguage?.TwoLetterISOLanguageName.ToUpperInvariant());
            // FindIndex returns -1 for an unknown or null code, and Math.Max turns that into 0, so
            // the first layout in SearchLayouts.All is the fallback.
            int languageIndex=Math.Max(0,Array.FindIndex(SearchLayouts.All,candidate=>candidate.Code==layoutId));
            var language=CatalogButton(SearchLayouts.All[languageIndex].Label,null)!;
            language.HorizontalAlignment=HorizontalAlignment.Right;language.Margin=new Thickness(1,1,1,6);
            AutomationProperties.SetName(language,"Keyboard language");AutomationProperties.SetAutomationId(language,"SearchKeyboardLanguage");
            scroll.Children.Add(language);
            var chars=new UniformGrid{Columns=10};
            scroll.Children.Add(chars);AutomationProperties.SetAutomationId(chars,"SearchKeyboardCharacters");
            bool touchKeyboard=Tablet.TabletDevices.Cast<TabletDevice>().Any(device=>device.Type==TabletDeviceType.Touch);
            var actions=new Grid{Margin=new Thickness(1,6,1,0)};scroll.Children.Add(actions);
            AutomationProperties.SetAutomationId(actions,"SearchKeyboardActions");
            // Deletion removes only the character before the caret and ignores any selection; at
            // position zero it does nothing. Setting Text puts the caret at the start, so this edit,
            // Space and the character keys put it back after their change.
            void Backspace(){int start=box.SelectionStart;if(start>0){box.Text=box.Text.Remove(start-1,1);box.SelectionStart=start-1;}box.Focus();}
            // Inserts a two-character literal at the caret and advances the caret by 2, placing it
            // after both characters.
            var space=CatalogButton(L("Space","فاصله"),()=>{int start=box.SelectionStart;box.Text=box.Text.Insert(start,"​ ");box.SelectionStart=start+2;box.Focus();});
            var delete=CatalogButton(L("Delete","حذف"),Backspace);
            // Clearing also drops the submitted mode and records an empty query with focus index
            // -1, so a later rebuild restores nothing.
            var clear=CatalogButton(L("Clear","پاک کردن"),()=>{box.Text="";search.submittedWhole=null;placeholder.Visibility=Visibility.Visible;invalidate?.Invoke();memory.Remember(box.Text,"",-1,search.whole);search.Publish(search.whole);box.Focus();});
            var ok=CatalogButton(L("OK","تأیید"),()=>{box.Focus();search.Run(true);});
            // Adds a 2-pixel gap column before every button except the first. Space lands in
            // column 0 with weight 4, and Delete, Clear and OK land in columns 2, 4 and 6 with
            // weight 2, so Space is twice as wide.
            foreach(var action in new[]{space,delete,clear,ok}){if(actions.ColumnDefinitions.Count>0)actions.ColumnDefinitions.Add(new(){Width=new GridLength(2)});Grid.SetColumn(action,actions.ColumnDefinitions.Count);actions.ColumnDefinitions.Add(new(){Width=Star(action==space?4:2)});action.Margin=new Thickness(0);actions.Children.Add(action);}
            // Rebuilds every key cap from the current layout. The cell X acts as backspace, ✓
            // submits, and any other cell is inserted at the caret, with the caret moved past its
            // full length, which may be more than one character.
            void FillKeyboard(){chars.Children.Clear();foreach(var key in SearchLayouts.Cells(SearchLayouts.All[languageIndex]))chars.Children.Add(KeyCap(key,()=>{if(key=="X")Backspace();else if(key=="✓"){box.Focus();search.Run(true);}else{int start=box.SelectionStart;box.Text=box.Text.Insert(start,key);box.SelectionStart=start+key.Length;box.Focus();}}));}
            FillKeyboard();
            // Cycles through all layouts in order, wrapping from the last back to index 0.
            language.Click+=(_,_)=>{languageIndex=(languageIndex+1)%SearchLayouts.All.Length;language.Content=SearchLayouts.All[languageIndex].Label;FillKeyboard();box.Focus();};
            // Narrow mode searches at once only when the trimmed query has at least three
            // characters. A shorter query just clears the submitted mode and republishes. When the
            // text holds no Persian characters, the layout index is moved by Cycle with a
            // predicate that accepts only EN or FA codes.
            within.Click+=(_,_)=>{if(!box.Text.Any(IsPersian)){Cycle(ref languageIndex,c=>c=="EN"||c=="FA");language.Content=SearchLayouts.All[languageIndex].Label;FillKeyboard();}search.whole=false;if(box.Text.Trim().Length>=3)search.Run(false);else{search.submittedWhole=null;search.Publish(search.whole);}search.Publish(search.whole);box.Focus();};
            // Wide mode runs a fresh search only when the whole catalog cannot be filtered
            // locally. When it can, invalidate is called so the existing results are filtered
            // again instead.
            all.Click+=(_,_)=>{search.whole=true;if(!canFilterWhole()&&box.Text.Trim().Length>=3)search.Run(false);if(canFilterWhole())invalidate?.Invoke();search.Publish(search.whole);box.Focus();};
            send.Click+=search.OnSendClick;
            bool composing=false;
            // Marks the start of a composition on the box and swallows the start event, so the
            // handler below decides what input actually lands.
            TextCompositionManager.AddPreviewTextInputStartHandler(box,(_,e)=>{if(e.Source==box){composing=true;e.Handled=true;}});
            box.LostKeyboardFocus+=(_,_)=>composing=false;box.Unloaded+=(_,_)=>{composing=false;};
            // Scans the current text for a space, a listed punctuation mark, or the first
            // character. The scan stops at the first such position that directly follows a space
            // or a space plus SourceFacet.CollapsedSpace. There the typed input is swallowed and a
            // fixed literal is inserted before that character, unless the character is the first
            // literal in the list. Only one position is handled per keystroke.
            TextCompositionManager.AddPreviewTextInputHandler(box,(_,e)=>{if(e.Source!=box){composing=false;return;}for(int index=0;index<box.Text.Length;index++){char c=box.Text[index];if(c!=' '&&c!='　'&&index>0&&c!='‌'&&c!='،'&&c!='؛'&&c!='؟'&&c!='!'&&c!=','&&c!=';'&&c!='?')continue;bool preceded=index>0&&(box.Text[index-1]==' '||box.Text[index-1]=='　');bool preceded2=box.Text[..index].EndsWith(" "+PrilaTra.Core.SourceFacet.CollapsedSpace,StringComparison.Ordinal);if(!preceded&&!preceded2)continue;e.Handled=true;if(c!='‌')box.Text=box.Text.Insert(index,"​");return;}
                // Every other character passes through to the TextBox untouched, except the curly
                // apostrophe.
                if(e.Text!="’"){composing=false;return;}
                // The apostrophe replaces any selection and leaves the caret just after it with
                // nothing selected.
                int start=box.SelectionStart;int length=box.SelectionLength;box.Text=box.Text[..start]+e.Text+box.Text[(start+length)..];
                box.SelectionStart=start+e.Text.Length;box.SelectionLength=0;composing=false;e.Handled=true;});
            // Below three trimmed characters the send button stays disabled and the status line
            // prompts for more. For example, "ab " trims to 2 and shows the one-more message
            // without searching. An empty box only increments search.generation. A Persian
            // character switches the keyboard to the layout labelled فا, unless the language
            // button shows گزینه. The results list is reset unless focus is already inside the
            // search surface.
            box.TextChanged+=(_,_)=>{search.submittedWhole=null;bool empty=box.Text.Length==0;placeholder.Visibility=empty?Visibility.Visible:Visibility.Collapsed;invalidate?.Invoke();send.IsEnabled=box.Text.Trim().Length>=3;if(Has(box.Text)&&language.Content is not "گزینه"){int index=Array.FindIndex(SearchLayouts.All,l=>l.Label=="فا");if(index>=0){languageIndex=index;language.Content=SearchLayouts.All[index].Label;}}if(!IsSearchFocus(Keyboard.FocusedElement as DependencyObject))list.Reset();state.Text=empty?L("Enter at least three letters or digits.","حداقل سه حرف یا عدد را وارد کنید."):box.Text.Trim().Length<3?L("Add one more letter or digit.","یک حرف یا عدد دیگر وارد کنید."):"";search.Publish(search.whole);if(empty||box.Text.Trim().Length>=3){if(box.Text.Trim().Length>=3)search.Run(false);else search.generation++;}};
            // Alt presses the language button through a routed Click, so the same handler cycles
            // the layout. A down key raised from inside the results area moves focus to the first
            // result when FocusAt(0) succeeds.
            box.PreviewKeyDown+=(_,e)=>{if(e.Key==Key.System&&e.SystemKey is Key.LeftAlt or Key.RightAlt&&language.IsEnabled){e.Handled=true;language.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));}else if(IsDown(e.Key)&&results.Children.OfType<UIElement>().Contains(e.OriginalSource as UIElement)&&list.FocusAt(0)){e.Handled=true;}};
            search.submittedWhole=null;
            placeholder.Visibility=box.Text.Length==0?Visibility.Visible:Visibility.Collapsed;
            send.IsEnabled=box.Text.Trim().Length>=3;
            // Initial state mirrors what TextChanged would set. A remembered query of three or
            // more trimmed characters is rerun at once with the arguments true and false when
            // restoration was requested.
            search.Publish(search.whole);if(restoreResult&&rememberedQuery.Trim().Length>=3)search.Run(true,false);
            box.Loaded+=(_,_)=>{box.Focus();Keyboard.Focus(box);};
            // sourceRefresh is the hook the overlay watcher calls to refilter the whole-catalog
            // results.
            sourceRefresh=()=>{search.RefreshWhole();
            };
            // Both overlay callbacks run later through the dispatcher. The second one shows the
            // surface again, forces layout and then refreshes.
            WatchCatalogOverlay(()=>window.Dispatcher.BeginInvoke(sourceRefresh),()=>{if(sourceSurface!=null)window.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The surface can be torn down between scheduling and running, so null is checked
                // again inside the queued action.
                if (sourceSurface == null)
                    return;
                sourceSurface.Visibility = Visibility.Visible;
                window.UpdateLayout();
                sourceRefresh?.Invoke();
            }));});}
    private async Task CheckVodAnalysis()
    {
        // Records the route, the first deck child and the owned-window count, so the analysis can
        // be proven to open inline and leave navigation unchanged.
        var route=trail.Now;var detail=home.Deck.Children[0];var owned=window.OwnedWindows.Count;
        Click(NamedButton("AI Analysis"));window.UpdateLayout();
        var term=Logical(home.Deck).OfType<TextBox>().Single(b=>AutomationProperties.GetName(b)=="Source diagnostic report");
        if(sourceSurface==null||term.FlowDirection!=FlowDirection.LeftToRight||term.FontFamily.Source!="Consolas"||window.OwnedWindows.Count!=owned)throw new Exception("Source analysis is not an inline terminal.");
        // Waits up to 240 polls of 80 ms, about 19 seconds, for the report's closing sentence
        // before checking the measurement lines.
        for(int attempt=0;attempt<240&&!term.Text.Contains("does not verify video decoding");attempt++)await Task.Delay(80);
        if(!term.Text.Contains("Sample: Received")||!term.Text.Contains("media bytes")||!term.Text.Contains("First body byte:"))throw new Exception("Local fixture source measurement missing.");
        CheckReportGeometry(sourceSurface,"Source diagnostic report");ProofImage("analysis-movie-inline",false);Click(home.FooterBack);
        // After going back, the surface must be gone, the same detail page and route must be
        // restored, and no player or tune may have started.
        if(sourceSurface!=null||home.Deck.Children[0]!=detail||trail.Now!=route||fromPlayer||activeTune!=null)throw new Exception("Source analysis changed playback or the detail page.");
    }
    /// <summary>
    /// Raises a synthetic preview wheel event directly on the element. A positive delta is an
    /// upward notch, and the return value tells whether any handler consumed it.
    /// </summary>
    private static bool WheelOn(UIElement item,int delta){var wheel=new MouseWheelEventArgs(Mouse.PrimaryDevice,Environment.TickCount,delta){RoutedEvent=Mouse.PreviewMouseWheelEvent};item.RaiseEvent(wheel);return wheel.Handled;}
    /// <summary>
    /// Caps the list at a small viewport height, 170 by default, so the fixture is forced to
    /// overflow. The original MaxHeight is restored in the finally block along with a scroll to the
    /// top.
    /// </summary>
    private static void CheckFolderWheel(ListBox list,double viewportHeight=170){double before=list.MaxHeight;list.MaxHeight=viewportHeight;list.ApplyTemplate();list.UpdateLayout();
        var provider=WalkVisual(list).OfType<CatalogScrollViewer>().Single();
        var selected=list.SelectedItem;try{
        // The viewport must scroll without a visible scrollbar while keeping item-based scrolling
        // and recycling virtualization.
        if(provider.VerticalScrollBarVisibility!=ScrollBarVisibility.Hidden||provider.ComputedVerticalScrollBarVisibility==Visibility.Visible||!provider.CanContentScroll||!VirtualizingPanel.GetIsVirtualizing(list)||VirtualizingPanel.GetVirtualizationMode(list)!=VirtualizationMode.Recycling)throw new Exception("The actual folder viewport must hide its scrollbar and preserve recycling.");
        provider.ScrollToTop();list.UpdateLayout();var first=(ListBoxItem?)list.ItemContainerGenerator.ContainerFromIndex(0);
        // Native boundaries pass the wheel upward; interior rows never trap it.
        if(provider.ScrollableHeight<=0||WheelOn(first!,120))throw new Exception("Folder wheel swallowed upper boundary or fixture did not overflow");
        // From the top, a downward notch over a row must be handled, meaning the viewer consumed
        // it.
        if(!WheelOn(first!,-120))throw new Exception("Wheel over folder row was not routed");
        list.UpdateLayout();if(provider.VerticalOffset<=0||list.SelectedItem!=selected)throw new Exception("Folder wheel changed selection or failed to scroll vertically");
        // At the bottom, a further downward notch must go unhandled so an enclosing scroller
        // receives it.
        provider.ScrollToBottom();list.UpdateLayout();if(WheelOn(provider,-120))throw new Exception("Folder wheel swallowed lower boundary");
        // Scrolling to the last item must produce a visible container even though rows are
        // virtualized.
        list.ScrollIntoView(list.Items[^1]);list.UpdateLayout();if(list.ItemContainerGenerator.ContainerFromIndex(list.Items.Count-1) is not ListBoxItem last||!last.IsVisible)throw new Exception("The final folder was not realized by ScrollIntoView.");
        }finally{list.MaxHeight=before;provider.ScrollToTop();list.UpdateLayout();}}
    /// <summary>
    /// Moves the real cursor over folder rows and checks that hovering updates the list's caption
    /// while the selection and the committed group stay unchanged.
    /// </summary>
    private async Task CheckFolderHover(ListBox list,string kind)
    {
        // Require OS native delivery to reject a detached synthetic input.
        var selected=list.SelectedItem;var committed=Position(trail.Now).Group;
        // Saves the local keyboard-mode value, the cursor position and the scroll offset, all put
        // back in the finally block. An unset mode is cleared rather than written back as a value.
        var mode=home.ReadLocalValue(Home.KeyboardModeProperty);GetCursorPos(out var original);
        var provider=WalkVisual(list).OfType<CatalogScrollViewer>().Single();double offset=provider.VerticalOffset;
        try
        {
            home.ClearValue(Home.KeyboardModeProperty);window.Activate();
            // Picks row 2 when row 1 is selected, and row 1 otherwise, so the first hover targets
            // a row that differs from the selection. Row 0 is then checked as well.
            int real=list.SelectedIndex==1?2:1;
            foreach(var index in new[]{real,0})
            {
                list.ScrollIntoView(list.Items[index]);list.UpdateLayout();
                var row=(ListBoxItem)list.ItemContainerGenerator.ContainerFromIndex(index);
                double beforeX=row.ActualWidth/2,beforeY=row.ActualHeight/2;
                // Targets the row's centre in screen pixels. When the signal variable is set, the
                // coordinates go to that file for an outside process to move the cursor. Otherwise
                // they are scaled to 0–65535 against the offset and extent from GetSystemMetrics:
                // an x of 960 past the origin on a 1921-pixel extent gives 960×65535/1920 ≈ 32768.
                // Math.Max(1, …) keeps a zero extent from dividing by zero.
                var point=row.PointToScreen(new Point(beforeX,beforeY));int x=(int)Math.Round(point.X),y=(int)Math.Round(point.Y);var signal=Environment.GetEnvironmentVariable("GALRETO_QA_CURSOR_SIGNAL");
                if(signal is {Length:>0})File.WriteAllText(signal,$"GALRETO_CURSOR {Guid.NewGuid():N} {x} {y}");
                else mouse_event(0xC001,(uint)Math.Clamp(Math.Round((x-GetSystemMetrics(76))*65535.0/Math.Max(1,GetSystemMetrics(78)-1)),0,65535),(uint)Math.Clamp(Math.Round((y-GetSystemMetrics(77))*65535.0/Math.Max(1,GetSystemMetrics(79)-1)),0,65535),0,UIntPtr.Zero);
                // Row 0 reads as ALL and other rows as their index, over Count-1. With five items,
                // row 2 expects "FOLDERS   2 / 4".
                string expected="FOLDERS   "+(index==0?"ALL":index.ToString())+" / "+(list.Items.Count-1);
                // Poll up to eight seconds for the native move to arrive.
                long expires=Environment.TickCount64+8000;
                while(Environment.TickCount64<expires&&(!row.IsMouseOver||AutomationProperties.GetHelpText(list)!=expected))await Task.Delay(30);
                // On failure, captures where the cursor, the WPF hit test and the native window
                // actually were, plus a proof image, and puts them all in the exception text.
                if(!row.IsMouseOver||AutomationProperties.GetHelpText(list)!=expected||list.SelectedItem!=selected||Position(trail.Now).Group!=committed)
                {
                    GetCursorPos(out var cursor);var windowPoint=Mouse.GetPosition(window);
                    var hit=window.InputHitTest(windowPoint) as DependencyObject;
                    var hitRow=hit==null?null:System.Windows.Controls.ItemsControl.ContainerFromElement(list,hit)as ListBoxItem;
                    ProofImage("folder-hover-failure-"+kind,false);
                    nint nativeWindow=new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    throw new Exception($"{kind} folder hover failed. Wanted row {index} at {point}, cursor {cursor.X},{cursor.Y}, window point {Mouse.GetPosition(window)}, hit {hit?.GetType().Name} row {(hitRow==null?-1:list.ItemContainerGenerator.IndexFromContainer(hitRow))}, nativeHit {GetAncestor(WindowFromPoint(cursor),2)==nativeWindow}, foreground {GetForegroundWindow()==nativeWindow}, mouseOver {row.IsMouseOver}, keyboardMode {Home.GetKeyboardMode(list)}, active {window.IsActive}, caption '{AutomationProperties.GetHelpText(list)}' expected '{expected}', selected {list.SelectedIndex} retained {Equals(list.SelectedItem,selected)}, committed '{Position(trail.Now).Group}' expected '{committed}'.");
                }
                // Keeps a proof image only for the non-selected row, not for row 0.
                if(index==real)ProofImage("folder-cursor-"+kind,false);
            }
        }finally{SetCursorPos(original.X,original.Y);if(mode==DependencyProperty.UnsetValue)home.ClearValue(Home.KeyboardModeProperty);else home.KeyboardMode=(bool)mode;provider.ScrollToVerticalOffset(offset);list.UpdateLayout();}
    }
}
