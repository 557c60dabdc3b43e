/*
 * Gives each search list item its card title and catalogue tile, and shows results in an
 * ItemsControl whose items are rows: Show splits Matches into chunks of Columns, and each row
 * container is a ResultRow that builds one card button per result. Rows are virtualized, so
 * FocusAt brings a row into existence before focusing its button, and Show uses ResultKey to put
 * focus back on the same result after a re-render. Clicks and Enter go through Activate, which
 * opens an item only while ActivationEnabled is on, the grid's life token is live and the item is
 * still listed; SetBusyNotice switches that flag around a task.
 */
using System.Windows.Media;using System.Windows.Media.Imaging;namespace PrilaTra;

using PrilaTra.Core;using System;using System.Collections.Generic;using System.Collections;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using System.Threading;using System.Net.Http;using System.Threading.Tasks;using System.Windows;using System.Windows.Automation;using System.Windows.Automation.Peers;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;
	using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using PrilaTra.Core;using MediaColor=System.Windows.Media.Color;using IOp=System.IO.Path;
	sealed partial class Skin
	{
		sealed partial record SearchListItem
		{
			/// <summary>The title a result card shows for its link, as the result grid draws it.</summary>
			internal string Title=>Link switch{FavoriteWallEntry saved=>saved.Saved.Title,SearchHit match=>match.Title,HistoryEntry previous=>previous.Title,Tile destination=>destination.SeriesKey==""?destination.Name:destination.Show,_=>Label};
			/// <summary>The catalogue tile behind a filter result; null for any other link.</summary>
			internal Tile? Resolved=>Link as Tile;
			/// <summary>Favourite walls hand their items back as the saved entry they stand for.</summary>
			public static explicit operator FavoriteWallEntry(SearchListItem item)=>(FavoriteWallEntry)item.Link;
		}
		/// <summary>Virtualized grid of results, built one row at a time.</summary>
		sealed partial class ResultsGrid:ItemsControl
			{
				/// <summary>
				/// With preserveFocus an identical list does nothing unless forceLayout is set;
				/// otherwise the scroll offset and focused result are captured before Matches is
				/// replaced, since replacing ItemsSource rebuilds every row.
				/// </summary>
				internal void Show(IReadOnlyList<SearchListItem>?results,bool preserveFocus=false,bool forceLayout=false)
				{
					if(!forceLayout&&preserveFocus&&results is not null&&Matches.SequenceEqual(results))return;
					double?offset=preserveFocus?Scroll?.VerticalOffset:null;
					// Only a focused card button counts, and its Tag holds the SearchListItem it
					// was drawn for.
					var selected=preserveFocus&&IsKeyboardFocusWithin?(System.Windows.Input.Keyboard.FocusedElement as System.Windows.Controls.Button)?.Tag as SearchListItem:null;
					var oldIndex=selected is null?-1:Matches.ToList().IndexOf(selected);
					Matches=results??Array.Empty<SearchListItem>();
					// Each container item is one array of up to Columns results: 7 results in 3
					// columns give rows of 3, 3 and 1.
					ItemsSource=Matches.Chunk(Columns).ToArray();
					// With no focused result or no results left, the saved offset is restored, or
					// the grid goes to the top when focus was not being preserved.
					if(oldIndex<0||Matches.Count==0){if(offset.HasValue)Scroll?.ScrollToVerticalOffset(offset.Value);else Scroll?.ScrollToTop();return;}
					// Matching by key lets a rebuilt item with a new label regain focus; if the
					// result is gone, focus falls back to its old index, so index 9 in a 5-item
					// list lands on 4.
					var key=ResultKey(selected!);var match=Matches.ToList().FindIndex(r=>ResultKey(r)==key);FocusAt(match<0?Math.Min(oldIndex,Matches.Count-1):match);
				}
				/// <summary>
				/// Identity triple per link type; search hits use the episode's Url when there is
				/// an episode and the tile's otherwise, and unknown links fall back to the label.
				/// </summary>
				static (string First,string Second,string Group)ResultKey(SearchListItem result)=>result.Link switch
				{
					FavoriteWallEntry saved=>(saved.Owner,saved.Identity,saved.Saved.Group),
					HistoryEntry previous=>(previous.Account,previous.Key,""),
					SearchHit match=>(match.Section,Txt((match.Episode??match.Tile).Item,"Url"),match.Tile.Group),
					Tile destination=>(destination.SeriesKey,Txt(destination.Item,"Url"),destination.Group),
					_=>("",result.Label,"")
				};
				/// <summary>Empties the grid and returns it to the top, as when no search has run.</summary>
				internal void Reset()=>Show(null);
				/// <summary>Shows the favourite wall's entries, keeping focus and scroll across a re-render.</summary>
				internal void SetItems(IEnumerable<FavoriteWallEntry> entries)=>Show(entries.Select(entry=>new SearchListItem(entry,entry.Saved.Title)).ToList(),true);
				/// <summary>
				/// While work runs the grid opens nothing and label, kept among notices, reads text; when
				/// it ends, or with no work, the grid opens items again and label reads what it read before.
				/// </summary>
				internal async void SetBusyNotice(System.Windows.Controls.Panel notices,TextBlock label,string text,Task? work)
				{
					// The label joins notices once and stays there; later calls only change its
					// text.
					if(!notices.Children.Contains(label))notices.Children.Add(label);
					if(work is null){ActivationEnabled=true;return;}
					// Until work finishes, clicks and Enter on cards open nothing.
					string before=label.Text;label.Text=text;ActivationEnabled=false;
					// WhenAny never throws: the work's own caller reports its failure.
					await Task.WhenAny(work);
					label.Text=before;ActivationEnabled=true;
				}
				/// <summary>
				/// The button of one result, or null when the index is out of range or its row has no
				/// container yet.
				/// </summary>
				internal Button? this[int index]=>index>=0&&index<Matches.Count&&ItemContainerGenerator.ContainerFromIndex(index/Columns) is UniformGrid row&&row.Children[index%Columns] is Button button?button:null;
				/// <summary>
				/// Favourite memory uses the same triple as focus restore, turned into a string by
				/// UiParityPolicy.FavoriteIdentity.
				/// </summary>
				internal static string MemoryKey(SearchListItem result){var(first,second,group)=ResultKey(result);return UiParityPolicy.FavoriteIdentity(first,second,group);}
				internal bool FocusAt(int index)
				{
					// An empty list fails here too, since every index is out of range.
					if(index<0||index>=Matches.Count||life.IsCancellationRequested)return false;
					ApplyTemplate();UpdateLayout();var row=index/Columns;
					// The row's container may not exist yet, so the layout passes and
					// BringIndexIntoViewPublic make the panel create it before ContainerFromIndex
					// is asked.
					WalkVisual(this).OfType<VirtualizingStackPanel>().FirstOrDefault()?.BringIndexIntoViewPublic(row);UpdateLayout();
					// Index 7 with 3 columns is row 2, child 1.
					if(ItemContainerGenerator.ContainerFromIndex(row) is UniformGrid item&&item.Children[index%Columns]is Button button)
					{button.Focus();button.BringIntoView();return true;}
					return false;
				}
				/// <summary>
				/// Items no longer in Matches, such as one from a stale button, are ignored.
				/// </summary>
				internal void Activate(SearchListItem item){if(ActivationEnabled&&!life.IsCancellationRequested&&Matches.Contains(item))open(item);}
				protected override DependencyObject GetContainerForItemOverride()=>new ResultRow(this);
				protected override void PrepareContainerForItemOverride(DependencyObject o,object item){base.PrepareContainerForItemOverride(o,item);((ResultRow)o).Draw((SearchListItem[])item);}
				/// <summary>
				/// Containers are recycled, so clearing cancels the row's art load and drops its
				/// buttons before the base cleanup.
				/// </summary>
				protected override void ClearContainerForItemOverride(DependencyObject o,object item){((ResultRow)o).Clear();base.ClearContainerForItemOverride(o,item);}
				sealed class ResultRow:UniformGrid
				{
					readonly ResultsGrid grid;CancellationTokenSource? draw;
					/// <summary>
					/// The row's height follows its width whenever it is resized.
					/// </summary>
					internal ResultRow(ResultsGrid grid){this.grid=grid;Rows=1;Columns=grid.Columns;ClipToBounds=true;SizeChanged+=(_,e)=>{if(e.WidthChanged)Height=RowHeight(e.NewSize.Width);};}
					/// <summary>
					/// Plain cards are column width times 1.28 plus 27, clamped to 86–214: 600 wide
					/// in 4 columns gives 219, cut to 214. Favourite walls use FavoriteCardHeight
					/// with a width of at least 1, plus 4 for the 2-pixel button margin.
					/// </summary>
					double RowHeight(double width)=>grid.favoriteLive is null?Math.Clamp(width/Columns*1.28+27,86,214):UiParityPolicy.FavoriteCardHeight(Math.Max(1,width/Columns-4),grid.favoriteLive.Value)+4;
					internal void Clear(){draw?.Cancel();draw?.Dispose();draw=null;Children.Clear();}
					internal void Draw(SearchListItem[] items)
					{
						Clear();Columns=grid.Columns;Height=RowHeight(grid.ActualWidth);
						// The art token is linked to the grid's life, so it ends when the row is
						// cleared or the grid is done; pending gathers the images that ResultArt
						// fills.
						var source=draw=CancellationTokenSource.CreateLinkedTokenSource(grid.life);var pending=new List<(SearchListItem Item,System.Windows.Controls.Image Image)>();
						for(int i=0;i<items.Length;i++)
						{
							// Plain cards put art in a star row above an auto text row; favourite
							// cards lay text over the art.
							var item=items[i];var owner=grid.skin;var content=new Grid{Background=Brush("#09090C"),ClipToBounds=true};if(grid.favoriteLive is null)Skin.Rows(content,Star(1),GridLength.Auto);
							// Live and replay art is letterboxed whole; all other art fills the
							// card and is cropped.
							var art=new System.Windows.Controls.Image{Stretch=item.Link is SearchHit{Section:"live"or"replays"}||item.Link is HistoryEntry{Kind:"Live"}||item.Link is FavoriteWallEntry{Saved:{Kind:"Live"}}?Stretch.Uniform:Stretch.UniformToFill};
							string kind=item.Link switch{FavoriteWallEntry saved=>owner.KindCaption(saved.Saved.Kind),SearchHit match=>owner.SectionLabel(match.Section),HistoryEntry previous=>owner.SectionLabel(SearchHistoryModel.Section(previous)),Tile destination=>owner.SectionLabel(CatalogSearch.MediaSection(destination)),_=>""};
							// The badge is added before the art in the same cell, so it shows
							// until art loads and is then drawn over.
							var badge=Caption(kind.ToUpperInvariant(),10,"#B8AEB7",true);badge.HorizontalAlignment=HorizontalAlignment.Center;badge.VerticalAlignment=VerticalAlignment.Center;content.Children.Add(badge);
							content.Children.Add((art));pending.Add((item,art));
							string primary=item.Link switch{FavoriteWallEntry saved=>saved.Saved.Title,SearchHit match=>match.Title,HistoryEntry previous=>previous.Title,Tile destination=>destination.SeriesKey==""?destination.Name:destination.Show,_=>item.Label};
							var text=new StackPanel{Margin=new Thickness(4,3,4,4)};
							// On favourite walls the text sits at the bottom over a gradient from
							// clear to nearly opaque black; elsewhere it takes row 1.
							if(grid.favoriteLive is not null)content.Children.Add(new Border{VerticalAlignment=VerticalAlignment.Bottom,Padding=new Thickness(0,10,0,0),Background=new LinearGradientBrush(Color.FromArgb(0,0,0,0),Color.FromArgb(230,0,0,0),90),Child=text});else Row(content,text,1,0);
							var primaryText=Caption(primary,13,"#FAF9F7",true);primaryText.TextTrimming=TextTrimming.CharacterEllipsis;primaryText.TextWrapping=TextWrapping.NoWrap;text.Children.Add(primaryText);
							if(grid.search)
							{
								string secondary=item.Link is SearchHit match?kind+"  ·  "+match.Tile.Group:item.Link is HistoryEntry previous?kind+"  ·  "+owner.NameOf(previous.Account):kind;
								var context=Caption(secondary,11,"#C1B6BD",false);context.TextWrapping=TextWrapping.NoWrap;context.TextTrimming=TextTrimming.CharacterEllipsis;text.Children.Add(context);
							}
							var button=new Button{Content=content,Tag=item,Style=owner.WallStyle("WallPoster"),ToolTip=item.Label};AutomationProperties.SetName(button,item.Link is FavoriteWallEntry?primary:item.Label);if(grid.favoriteLive is not null)button.Margin=new Thickness(2);
							if(item.Link is FavoriteWallEntry favorite)AutomationProperties.SetHelpText(button,owner.NameOf(favorite.Owner)+" / "+favorite.Folder.Name);if(grid.MenuFor is not null){button.ContextMenu=grid.MenuFor(item);button.ContextMenuOpening+=(_,_)=>button.ContextMenu=grid.MenuFor(item);}
							button.Click+=(_,_)=>grid.Activate(item);button.GotKeyboardFocus+=(_,_)=>grid.Highlight?.Invoke(item,button);
							button.MouseEnter+=(_,_)=>grid.Highlight?.Invoke(item,button);
							// The row index is read when the key arrives; -1 means this row is no
							// longer a container.
							int col=i;button.PreviewKeyDown+=(_,e)=>{int r=grid.ItemContainerGenerator.IndexFromContainer(this);if(r<0)return;
								// The page step is the number of whole rows in the viewport, at
								// least 1: 600 high with 200-high rows moves 3 rows.
								int cur=r*Columns+col,page=Math.Max(1,(int)((grid.Scroll?.ViewportHeight??Height)/Height));
								// Left and Right stop at the row's edges; -999 marks keys left for
								// other handlers.
								int next=e.Key switch{Key.Left=>col>0?cur-1:cur,Key.Right=>col<Columns-1?cur+1:cur,Key.Up=>cur-Columns,Key.Down=>cur+Columns,Key.PageUp=>cur-page*Columns,Key.PageDown=>cur+page*Columns,Key.Home=>0,Key.End=>grid.Matches.Count-1,_=>-999};
								// Holding Enter opens the item once, not on each repeat.
								if(e.Key==Key.Return){e.Handled=true;if(!e.IsRepeat)grid.Activate(item);}
								else if(next!=-999){e.Handled=true;if(e.Key==Key.Up&&r==0&&grid.UpFromFirst is not null)grid.UpFromFirst();else grid.FocusAt(Math.Clamp(next,0,grid.Matches.Count-1));}};
							Children.Add(button);
						}
						// Lite mode loads no art, leaving the kind badges in view.
						if(!grid.skin.options.Lite)grid.skin.ResultArt(grid.account,pending,source.Token);
					}
				}
			}
	}
