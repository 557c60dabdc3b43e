/*
 * Builds the focused-poster panel: a grid with a black-backed cover image in an auto-sized left
 * column and, on the right, a stack of title, meta line, genre line and wrapped synopsis. The
 * constructor stores the section kind, page token, provider and the address and access delegates,
 * then sizes everything through Resize. Resize scales the panel from the host's height. Pause
 * drops any outstanding request source held in demand.
 */
using System.Windows.Media;using System.Windows.Media.Imaging;namespace PrilaTra;

using PrilaTra.Core;using System;using System.Collections.Generic;using System.Collections;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using System.Threading;using System.Net.Http;using System.Threading.Tasks;using System.Windows;using System.Windows.Automation;using System.Windows.Automation.Peers;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;
	using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using PrilaTra.Core;using MediaColor=System.Windows.Media.Color;using IOp=System.IO.Path;
	sealed partial class Skin
	{
sealed partial class PosterInfo
		{
			internal Grid View;readonly Image img;readonly Border cover;readonly TextBlock title,meta,genre,synopsis;
			Tile? chosen;Button? boundCard;readonly bool series;readonly CancellationToken page;readonly SectionDirectory provider;readonly Func<string,string> address;readonly Func<Func<string,bool>> access;CancellationTokenSource? demand;PosterFacts remote=PosterFacts.Empty;
			internal PosterInfo(string kind,CancellationToken ct,SectionDirectory provider,Func<string,string>address,Func<Func<string,bool>>access)
			{
				View=new Grid{Margin=new Thickness(3,0,4,5),ClipToBounds=true};
				// Only the exact kind "series" sets series; any other string, including different
				// casing, leaves it false.
				img=new System.Windows.Controls.Image{Stretch=Stretch.UniformToFill};series=kind=="series";page=ct;this.provider=provider;this.address=address;this.access=access;
				View.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});View.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
				cover=new Border{Background=Brush("#000000"),Margin=new Thickness(0,0,12,0),Child=img};View.Children.Add(cover);
				var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center,ClipToBounds=true};Grid.SetColumn(text,1);View.Children.Add(text);
				title=Caption("",22,"#FFFFFF",true);title.FontFamily=new System.Windows.Media.FontFamily("Georgia");meta=Caption("",14,"#EF92AF",true);genre=Caption("",14,"#DCD6DC",false);
				synopsis=Caption("",14,"#E3DFE5",false);synopsis.TextWrapping=TextWrapping.Wrap;
				foreach(var element in new TextBlock[]{title,meta,genre,synopsis}){element.Margin=new Thickness(0,1,0,2);text.Children.Add(element);}
				AutomationProperties.SetName(title,"Focused poster title");AutomationProperties.SetName(synopsis,"Focused poster synopsis");
				// Starts the panel sized as for a 500-high host, which gives a 135 side and a
				// 94.5-wide cover.
				Resize(500);
			}
			internal void Resize(double height)
			{
				// The panel is 27% of the host height, kept within 92–160, and the cover is 70% of
				// that wide; a 300 host gives 81, raised to 92, with a 64.4 cover.
				double side=Math.Clamp(height*0.27,92,160);View.Height=side;cover.Width=side*0.7;
				// Smaller panels show less synopsis and a smaller title: at 135 or more the
				// synopsis may use 55, from 110 up to 135 it gets 37, and below 110 it gets 19 and
				// the title drops from 22 to 17.
				synopsis.MaxHeight=side<110?19:side<135?37:55;title.FontSize=side<110?17:22;
			}
			/// <summary>
			/// The field is cleared before cancelling, so demand never holds a disposed source; a
			/// second call finds null and does nothing.
			/// </summary>
			internal void Pause(){var old=demand;demand=null;old?.Cancel();old?.Dispose();}
		}
	}
