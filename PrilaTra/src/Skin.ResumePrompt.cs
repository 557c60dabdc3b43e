/*
 * Closes and acts on the resume prompt for an on-demand item, and runs two async self-checks on
 * the skin's player options sheet and parental folder lists. The prompt's Open only starts the
 * player if the prompt is still pending and the owner still shows the same account, place and home
 * screen. Close puts back the enabled states saved in enabled. CheckPlayingOptions clicks through
 * the tracks, screen and more tabs and throws on the first mismatch. CheckParentalFolderLists sets
 * a temporary PIN and admin flag, and its finally block always restores them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace PrilaTra
{
	internal sealed partial class Skin
	{
		sealed partial class VodResumePrompt
		{
			internal void Close()
			{
				// The pending flag makes a second Close do nothing. Clearing owner.closeVodPrompt
				// detaches the prompt from its owner before the UI is restored.
				if (!pending) return; pending = false; owner.closeVodPrompt = null; registration.Unregister();
				// Indices 0 to 4 of enabled hold the saved states of body, deck and the three
				// footer buttons. Restoring the saved values, not true, keeps controls disabled if
				// they were disabled before.
				owner.home.Layout.Children.Remove(shade); body.IsEnabled = enabled[0]; deck.IsEnabled = enabled[1]; owner.home.FooterBack.IsEnabled = enabled[2];
				owner.home.FooterSettings.IsEnabled = enabled[3]; owner.home.FooterRefresh.IsEnabled = enabled[4];
				// Focus goes back to the earlier element only if it can still take focus.
				if (prior?.IsVisible == true && prior.IsEnabled) prior.Focus();
			}
			internal Button AddButton(string title, Action act)
			{
				// Enter is bound to the same act as a click, so both paths run the same action.
				var b = owner.CatalogButton(title, act); b.Margin = new Thickness(0, 2, 5, 2); b.MinHeight = 35; buttons.Children.Add(b); BindVodEnter(b, act);
				// Marking repeated presses handled means the second press of a double-click does
				// not reach the button, so act runs once.
				b.PreviewMouseDown += (_, e) => { if (e.ClickCount > 1) e.Handled = true; };
				return b;
			}
			/// <summary>
			/// Close runs before the access and route checks, so the prompt is gone even if
			/// playback is refused. A null resume starts from the beginning. Resume passes the
			/// saved position instead.
			/// </summary>
			internal void Open(long? resume) { if (pending && owner.Selected == account && owner.trail.Now == @where && owner.onHome) { Close(); if (owner.ContentAccess(owner.Selected, tile.Item, tile.Group) && owner.RequirePlaybackRoute(tile)) owner.OpenPlayerTile(tile, resume, stamp); } }
			internal void Resume() { Open(position); }
			internal void PlayFromStart() { Open(null); }
			internal void Play() { Open(null); }
			internal void OnBackButton(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.XButton1) { e.Handled = true; Close(); } }
		}

		private async Task CheckPlayingOptions()
		{
			// Runs only when the environment variable equals "playback" and the skin came from the
			// player.
			if (Environment.GetEnvironmentVariable("GALRETO_SKIN_SMOKE") != "playback" || !fromPlayer) throw new InvalidOperationException();
			object player = NativePlayer;
			Click(optionsSwitch ?? throw new Exception("Missing Settings transport"));
			var sheet = toolsWindow ?? throw new Exception("Settings transport did not open the sheet");
			if (galretoActions?.Rows != 1 || pictureSwitch?.Visibility != Visibility.Visible || moreSwitch?.Visibility != Visibility.Visible) throw new Exception("Screen/More transport row");
			// The sheet must sit at the bottom right, open on the tracks tab and have no page-
			// navigation buttons.
			if (toolsSheet.HorizontalAlignment != HorizontalAlignment.Right || toolsSheet.VerticalAlignment != VerticalAlignment.Bottom || toolsTab != "tracks"
				|| Logical(sheet).OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b).StartsWith("page-", StringComparison.Ordinal)))
				throw new Exception("Player sheet anchor/navigation");
			if (sheet.Topmost != window.Topmost || !sheet.IsVisible) throw new Exception("Options must appear above fullscreen");
			Call(window, "ShowControls");
			// After ShowControls the native controls frame must stay hidden, or it would cover the
			// sheet.
			if (controlsFrame?.Visibility != Visibility.Hidden) throw new Exception("Native popup covers options");
			// Waits for the layout pass at idle priority, so the reset button is arranged before
			// it is focused.
			await sheet.Dispatcher.InvokeAsync(sheet.UpdateLayout, DispatcherPriority.ApplicationIdle);
			var reset = ToolsButton(sheet, "delay-reset");
			reset.BringIntoView();
			if (!reset.Focus()) throw new Exception($"Options focus failed: active={sheet.IsActive}, resetEnabled={reset.IsEnabled}, loaded={reset.IsLoaded}");
			// Down from delay-reset should move keyboard focus to delay-plus.
			await PressNativeKey(Key.Down, false, false, null, sheet);
			var plus = ToolsButton(sheet, "delay-plus");
			if (!plus.IsKeyboardFocused || !Home.GetKeyboardMode(plus))
				throw new Exception($"Options Down did not focus +50 ms: active={sheet.IsActive}, focus={AutomationProperties.GetAutomationId(Keyboard.FocusedElement as DependencyObject ?? sheet)}, keyboard={Home.GetKeyboardMode(plus)}");
			CheckButtonColor(plus, "#FFFFFF");
			CheckButtonColor(ToolsButton(sheet, "tools-back"), "#FFFFFF");
			CheckSelector(plus, true);
			CheckSelector(ToolsButton(sheet, "tools-back"), false);
			if (Logical(sheet).OfType<Button>().Any(b => ToolTipService.GetIsEnabled(b) || b.ToolTip != null || b.FocusVisualStyle != null)) throw new Exception("Player option tooltip/focus frame");
			Click(ToolsButton(sheet, "delay-plus"));
			// One click must give a 50 ms delay. It must also return the same button instance,
			// which shows the row was not rebuilt, and focus must stay on it.
			if (Delay(player) != 50 || ToolsButton(sheet, "delay-plus") != plus || !plus.IsKeyboardFocused) throw new Exception("Native delay/focus or rebuilt row");
			Click(ToolsButton(sheet, "remember"));
			// Remember should store DelayMs 50 under CurrentKey() and tag its button "selected".
			if (!Options.Read().SoundMemory.TryGetValue(CurrentKey(), out var sound) || sound.DelayMs != 50 || ToolsButton(sheet, "remember").Tag as string != "selected") throw new Exception("Per-item memory");
			ToolsProof(sheet, "player-options");
			Click(ToolsButton(sheet, "delay-reset"));
			Click(ToolsButton(sheet, "remember"));
			Click(ToolsButton(sheet, "tools-back"));
			Click(pictureSwitch);
			sheet = toolsWindow;
			if (toolsTab != "screen") throw new Exception("Picture action opened the wrong settings");
			Click(ToolsButton(sheet, "mode-16:9"));
			if (Txt(player, "AspectRatio") != "16:9") throw new Exception("Video aspect");
			ToolsProof(sheet, "player-screen");
			Click(ToolsButton(sheet, "scope-global"));
			Click(ToolsButton(sheet, "mode-Zoom"));
			// A content-scope 16:9 must win over a global Zoom.
			if (EffectiveSize() != "16:9" || Options.Read().ScreenFit != "Zoom") throw new Exception("Content aspect did not override global zoom");
			Click(ToolsButton(sheet, "scope-content"));
			Click(ToolsButton(sheet, "mode-inherit"));
			// With content set to inherit, the global Zoom must apply, with a positive player
			// scale.
			if (EffectiveSize() != "Zoom" || ((LibVLCSharp.Shared.MediaPlayer)player).Scale <= 0f) throw new Exception("Inherited global zoom not applied to current video");
			Click(ToolsButton(sheet, "scope-global"));
			Click(ToolsButton(sheet, "mode-inherit"));
			Click(ToolsButton(sheet, "tools-back"));
			Click(moreSwitch);
			sheet = toolsWindow;
			if (toolsTab != "more") throw new Exception("Settings action opened the wrong settings");
			int volume = Convert.ToInt32(Prop(State, "VolumeLevel"));
			// The range keeps volume + 5 at 150 or below, for example 145 goes to 150. Volume-down
			// then undoes the step.
			if (volume >= 0 && volume <= 145)
			{
				Click(ToolsButton(sheet, "volume-up"));
				if (Convert.ToInt32(Prop(State, "VolumeLevel")) != volume + 5) throw new Exception("Native volume");
				Click(ToolsButton(sheet, "volume-down"));
			}
			// Every disabled button in the more tab must be drawn in #777777.
			foreach (var button in toolsBody.Children.OfType<Button>().Where(b => !b.IsEnabled)) CheckButtonColor(button, "#777777");
			ToolsProof(sheet, "player-more");
			Click(ToolsButton(sheet, "tools-back"));
			// Leaving the sheet must close it and keep the same native player.
			if (toolsWindow != null || player != NativePlayer || !fromPlayer) throw new Exception("Player changed during options");
		}

		private async Task CheckParentalFolderLists()
		{
			// The token is cancelled in finally, which stops the ChannelLocks page's pending work.
			using (var cancel = new CancellationTokenSource())
			{
				// The current PIN salt, PIN hash and admin flag are saved so that finally can
				// restore them.
				var salt = options.PinSalt; var hash = options.PinHash; var admin = parentAdmin;
				try
				{
					var fixture = new Grid();
					var stack = new StackPanel();
					fixture.Children.Add(stack);
					CategoryControls(stack, "repair36-fixture", Enumerable.Range(1, 60).Select(i => "Folder " + i).ToList());
					home.Surface(fixture, true, false, false);
					await SettleLayout();
					CheckPlainListScroll(Logical(fixture).OfType<ListBox>().Single());
					options.SetPin("4219");
					parentAdmin = true;
					var page = ChannelLocks(new Place("channel-locks", Selected, "live"), cancel.Token);
					home.Surface(page, true, false, false);
					ListBox folders = null;
					// Polls up to 300 times, settling layout and waiting 30 ms each time, until
					// the named list has more than 10 folders.
					for (int attempt = 0; attempt < 300; attempt++)
					{
						await SettleLayout();
						folders = Logical(page).OfType<ListBox>().FirstOrDefault(x => AutomationProperties.GetName(x) == "Parental folders");
						if (folders != null && folders.Items.Count > 10) break;
						await Task.Delay(30);
					}
					if (folders == null || folders.Items.Count <= 10)
					{
						ProofImage("parental-folder-load-failure", false);
						// Gathers up to 12 visible texts from the page for the failure message.
						string text = string.Join(" | ", Logical(page).OfType<TextBlock>().Where(t => t.IsVisible && !string.IsNullOrEmpty(t.Text)).Select(t => t.Text).Take(12));
						throw new Exception($"Parental fixture expected its saved Live folders; got {folders?.Items.Count ?? 0}, account {NameOf(Selected)}, published M3U {Successful(CurrentRead(Selected)) != null}, page {text}");
					}
					CheckPlainListScroll(folders);
				}
				finally
				{
					// Cleanup runs even when a check throws, so the real PIN and admin state come
					// back and home is shown again.
					cancel.Cancel();
					options.PinSalt = salt;
					options.PinHash = hash;
					parentAdmin = admin;
					ShowHome();
				}
			}
		}
	}
}
