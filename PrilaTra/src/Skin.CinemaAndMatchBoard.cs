/*
 * Builds the favorite menu actions, the Box Office poster wall and its detail view, and the match
 * schedule board, as small classes whose fields carry state into click handlers and async loads.
 * CinemaWall.Load fetches a chart, turns up to twelve listings into poster buttons, and stores
 * each listing in owner.details under the id that PosterOpen later enters as a detail place.
 * CinemaDetail.Load then fills an already built detail view from a story lookup and can add a
 * trailer button run by TrailerLink. MatchBoard.Load fetches the schedule and calls Render, which
 * LeaguePick and DayPick also call after changing the owner's league or day. Each loader ignores
 * cancellation and, on other failures, shows a message, with a Retry for the wall and the board.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra
{
	internal sealed partial class Skin
	{
		private sealed partial class FavoriteMenu
		{
			internal void Pick()
			{
				skin.OpenSavedPicker(id, row, changed);
			}

			internal void Remove()
			{
				FavoriteShelf shelf = skin.Shelf(id);
				SavedFavorite saved = shelf.Find(row.Kind, row.Key);
				// The checks short-circuit left to right, so saved is never null when its Kind,
				// Group and Slot are read; failing any check returns without a message.
				if (saved == null || !skin.FavoriteGroupAllowed(id, saved.Kind, saved.Group) || !skin.FavoriteAccess(id, shelf.Folder(row.Kind, saved.Slot), false) || !skin.ContentAccess(id, skin.Stub(row), row.Group))
				{
					return;
				}
				// The shelf is saved before changed runs, so the callback only fires once the
				// removal has been stored.
				shelf.Remove(row.Kind, row.Key);
				skin.SaveShelf(id, shelf);
				changed?.Invoke();
			}
		}

		/// <summary>
		/// Wraps a favorite action for a click handler so that any exception becomes a localized
		/// message plus a log line holding only the base exception's type name.
		/// </summary>
		private sealed class FavoriteGuard
		{
			public Action run;
			public FavoriteMenu favorite;

			internal void Click(object sender, RoutedEventArgs e)
			{
				try
				{
					run.Invoke();
				}
				catch (Exception error)
				{
					favorite.skin.Message(favorite.skin.L("Could not update this favorite.", "به‌روزرسانی علاقه‌مندی ممکن نشد."));
					Hook.Log("FAVORITE_CHANGE " + error.GetBaseException().GetType().Name);
				}
			}
		}

		private sealed class CinemaWall
		{
			public string tab;
			public Skin owner;
			public Place p;
			public bool force;
			public CancellationToken ct;
			public TextBlock loading;
			public UniformGrid wall;
			public Grid stage;

			internal async Task Load()
			{
				try
				{
					FeedBatch batch = await BoxSource.Chart(tab, force, ct);
					// Checked again after the await so that a wall replaced while the chart was
					// loading does not touch its controls.
					ct.ThrowIfCancellationRequested();
					// The text is set either way but is visible only when the chart has no rows.
					loading.Visibility = batch.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
					loading.Text = "No titles in this category.";
					Button? first = null;
					int index = 0;
					foreach (Listing listing in batch.Rows.Take(12))
					{
						PosterOpen open = new PosterOpen();
						open.view = this;
						// Ids count up per built poster, so with tab "x" the first three are
						// "boxoffice:x/0", "boxoffice:x/1" and "boxoffice:x/2".
						open.id = "boxoffice:" + tab + "/" + (index++).ToString();
						// Keyed by the same id that PosterOpen passes in its detail Place.
						owner.details[open.id] = listing;
						Grid face = Skin.Stage("#0C101B");
						Image art = new Image { Stretch = Stretch.UniformToFill };
						face.Children.Add(art);
						GradientStopCollection stops = new GradientStopCollection();
						stops.Add(new GradientStop(Colors.Transparent, 0d));
						// The top 52% stays clear and the rest darkens to nearly opaque black,
						// behind the title at the bottom.
						stops.Add(new GradientStop(Colors.Transparent, 0.52));
						stops.Add(new GradientStop(Color.FromArgb(235, 0, 0, 0), 1d));
						Border shade = new Border { Background = new LinearGradientBrush(stops, new Point(0d, 0d), new Point(0d, 1d)) };
						face.Children.Add(shade);
						// Font size is home width / 84 clamped to 13–24: width 1260 gives 15,
						// while width 840 gives 10 and is raised to 13.
						TextBlock title = Skin.Caption(listing.Title, Math.Clamp(owner.home.ActualWidth / 84d, 13d, 24d), "#FFFFFF", true);
						title.VerticalAlignment = VerticalAlignment.Bottom;
						title.TextWrapping = TextWrapping.Wrap;
						title.MaxHeight = 68d;
						title.Margin = new Thickness(8d, 3d, 7d, 8d);
						face.Children.Add(title);
						Button button = owner.FeatureButton(listing.Title, "CinemaPoster", new Action(open.Open), face);
						wall.Children.Add(button);
						// The first poster is the default target, but a later poster whose id
						// equals lastCinema replaces it, so coming back from a detail view
						// refocuses the poster that was opened.
						if (open.id == owner.lastCinema || first == null)
						{
							first = button;
						}
						// Art is skipped in Lite mode or when the listing has no address.
						if (!owner.options.Lite && listing.Art != "")
						{
							Home.LoadArt(art, listing.Art, ct, null, 480, null, false, false);
						}
					}
					if (first != null)
					{
						FirstFocus focus = new FirstFocus();
						focus.view = this;
						focus.target = first;
						// Queued at Loaded priority so the buttons exist in the layout before
						// FirstFocus tries to focus one.
						stage.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(focus.Apply));
					}
				}
				catch (OperationCanceledException)
				{
				}
				catch
				{
					// A failure that arrives after cancellation stays silent, because the view has
					// already been left.
					if (ct.IsCancellationRequested)
					{
						return;
					}
					loading.Text = "Box Office unavailable.";
					Button retry = owner.FeatureButton("Retry", "CinemaTab", new Action(Retry), (string?)null);
					retry.Margin = new Thickness(0d, 65d, 0d, 0d);
					retry.HorizontalAlignment = HorizontalAlignment.Center;
					retry.VerticalAlignment = VerticalAlignment.Center;
					Skin.Row(stage, retry, 1, 0);
				}
			}

			/// <summary>
			/// Sets the owner's forceFeed and rebuilds home; this wall reads its own force field,
			/// which is set by whoever builds it.
			/// </summary>
			internal void Retry()
			{
				owner.forceFeed = true;
				owner.ShowHome();
			}
		}

		private sealed class CinemaTab
		{
			public ValueTuple<string, string, string> tab;
			public CinemaWall view;

			internal void Select()
			{
				// Picking the current tab does nothing; otherwise lastCinema is cleared so the new
				// tab focuses its first poster, and the place is replaced with a copy that differs
				// only in Tab.
				if (tab.Item1 != view.tab)
				{
					view.owner.lastCinema = null;
					view.owner.Replace(view.p with { Tab = tab.Item1 });
				}
			}
		}

		private sealed class PosterOpen
		{
			public string id;
			public CinemaWall view;

			internal void Open()
			{
				// Recorded before entering the detail place so the wall can refocus this poster
				// when shown again.
				view.owner.lastCinema = id;
				view.owner.Enter(new Place("detail", id, ""));
			}
		}

		private sealed class FirstFocus
		{
			public Button target;
			public CinemaWall view;

			internal void Apply()
			{
				// Focus moves only if the load was not cancelled, the trail still shows this
				// wall's place, nothing inside the stage already has keyboard focus, and the stage
				// is visible.
				if (!view.ct.IsCancellationRequested && view.owner.trail.Now == view.p && !view.stage.IsKeyboardFocusWithin && view.stage.IsVisible)
				{
					target.Focus();
				}
			}
		}

		private sealed class CinemaDetail
		{
			public Skin owner;
			public CancellationToken ct;
			public Listing item;
			public TextBlock castNote;
			public TextBlock heading;
			public TextBlock overview;
			public TextBlock genres;
			public TextBlock facts;
			public TextBlock director;
			public TextBlock released;
			public Image poster;
			public Image bg;
			public UniformGrid cast;
			public StackPanel info;

			internal void Art(Image image, string address, int width)
			{
				if (!owner.options.Lite && address != "")
				{
					Home.LoadArt(image, address, ct, null, width, null, false, false);
				}
			}

			internal async Task Load()
			{
				try
				{
					TrailerLink link = new TrailerLink();
					link.detail = this;
					// The flag is read and cleared before the await, so only this one load asks
					// CinemaStory for a forced refresh.
					bool force = owner.forceCinemaFacts;
					owner.forceCinemaFacts = false;
					link.story = await CinemaStory.Get(item, ct, force);
					ct.ThrowIfCancellationRequested();
					// Set first as a fallback; it is hidden further down when the story has cast
					// members.
					castNote.Text = "Cast information unavailable.";
					CinemaStory story = link.story;
					if (story == null)
					{
						return;
					}
					if (story.Title != "")
					{
						heading.Text = story.Title;
					}
					if (story.Overview != "")
					{
						overview.Text = story.Overview;
					}
					genres.Text = story.Genres;
					// The year is the first four characters of Release, so "2019-05-01" gives
					// "2019"; anything shorter gives an empty year.
					string year = story.Release.Length >= 4 ? story.Release.Substring(0, 4) : "";
					// Empty parts are dropped, so year "2019", Facts "" and Rating "7.5" give
					// "2019   •   7.5"; if all are empty the listing's Meta is used instead.
					facts.Text = string.Join("   •   ", new[] { year, story.Facts, story.Rating }.Where(s => s != ""));
					if (facts.Text == "")
					{
						facts.Text = item.Meta;
					}
					director.Text = (item.MediaType == "tv" ? "Creator: " : "Director: ") + (story.Director == "" ? "—" : story.Director);
					released.Text = story.Release == "" ? "" : "Release: " + story.Release;
					// Art is loaded again only when the story's image differs from the listing's.
					if (story.Poster != "" && story.Poster != item.Art)
					{
						Art(poster, story.Poster, 500);
					}
					if (story.Backdrop != "" && story.Backdrop != item.Backdrop)
					{
						Art(bg, story.Backdrop, 1100);
					}
					if (story.Cast.Count > 0)
					{
						castNote.Visibility = Visibility.Collapsed;
					}
					foreach (ValueTuple<string, string> member in story.Cast.Take(6))
					{
						StackPanel card = new StackPanel { Margin = new Thickness(4d, 0d, 4d, 0d) };
						// Photo side is 9% of home height clamped to 40–80: height 700 gives 63.
						double side = Math.Clamp(owner.home.ActualHeight * 0.09, 40d, 80d);
						Image photo = new Image { Width = side, Height = side, Stretch = Stretch.UniformToFill };
						card.Children.Add(photo);
						Art(photo, member.Item2, 150);
						TextBlock name = Skin.Caption(member.Item1, 12d, "#FFFFFF", false);
						name.TextAlignment = TextAlignment.Center;
						card.Children.Add(name);
						cast.Children.Add(card);
					}
					if (story.Trailer != "")
					{
						// link.story was assigned above, so the trailer button opens this story's
						// trailer.
						Button trailer = owner.FeatureButton("Watch trailer", "CinemaBack", new Action(link.Open), "▶  WATCH TRAILER");
						trailer.HorizontalAlignment = HorizontalAlignment.Left;
						trailer.Margin = new Thickness(0d, 9d, 0d, 4d);
						info.Children.Add(trailer);
					}
				}
				catch (OperationCanceledException)
				{
				}
				catch
				{
					// A non-cancellation failure keeps whatever fields were already filled and
					// only replaces the cast note.
					if (!ct.IsCancellationRequested)
					{
						castNote.Text = "Additional details unavailable.";
					}
				}
			}
		}

		private sealed class TrailerLink
		{
			public CinemaStory story;
			public CinemaDetail detail;

			internal void Open()
			{
				try
				{
					// Only absolute http or https addresses are passed to the shell; anything else
					// gets the same message as a failed start.
					if (!Uri.TryCreate(story.Trailer, UriKind.Absolute, out Uri? address) || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
					{
						detail.owner.Message("Trailer could not open.");
						return;
					}
					// UseShellExecute hands the address to the system's default handler instead of
					// starting it as a program.
					Process.Start(new ProcessStartInfo(story.Trailer)
					{
						UseShellExecute = true
					});
				}
				catch
				{
					detail.owner.Message("Trailer could not open.");
				}
			}
		}

		private sealed class MatchBoard
		{
			public Skin owner;
			public CancellationToken ct;
			public Dictionary<string, Button> leagueButtons;
			public Dictionary<DateTime, Button> dayButtons;
			public Grid banner;
			public FeedBatch? data;
			public string state;
			public StackPanel matches;
			public ScrollViewer scroll;
			public DateTime today;
			public Dictionary<string, Image> emblems;

			internal void Render()
			{
				if (ct.IsCancellationRequested)
				{
					return;
				}
				foreach (KeyValuePair<string, Button> pair in leagueButtons)
				{
					// The "active" tag marks the selected league and day buttons; every other
					// button's tag is cleared.
					pair.Value.Tag = pair.Key == owner.matchLeague ? "active" : null;
				}
				foreach (KeyValuePair<DateTime, Button> pair in dayButtons)
				{
					pair.Value.Tag = pair.Key == owner.matchDay ? "active" : null;
				}
				// First throws when matchLeague has no entry in MatchGuide.Leagues, so matchLeague
				// must always be a listed code.
				League lg = MatchGuide.Leagues.First(l => l.Code == owner.matchLeague);
				banner.Children.Clear();
				Grid grid = new Grid
				{
					Margin = new Thickness(10d, 9d, 10d, 8d)
				};
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = Skin.Star(52d)
				});
				grid.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = Skin.Star(48d)
				});
				banner.Children.Add(grid);
				DockPanel panel = new DockPanel
				{
					VerticalAlignment = VerticalAlignment.Center,
					Margin = new Thickness(0d, 0d, 8d, 0d)
				};
				Image image = new Image
				{
					Width = 40d,
					Height = 40d,
					Margin = new Thickness(0d, 0d, 8d, 0d)
				};
				DockPanel.SetDock(image, Dock.Left);
				panel.Children.Add(image);
				panel.Children.Add(Skin.Caption(lg.Name, Math.Clamp(owner.home.ActualWidth * 0.017, 16d, 26d), "#FFFFFF", true));
				grid.Children.Add(panel);
				// data is null until Load succeeds, and then no crest is drawn; otherwise the
				// crest comes from the first row of this competition that has one.
				Listing? listing = data?.Rows.FirstOrDefault(r => r.Competition == lg.Code && r.Crest != "");
				if (listing != null && !owner.options.Lite)
				{
					Home.LoadArt(image, listing.Crest, ct, null, 360, null, false, false);
				}
				StackPanel stackPanel = new StackPanel
				{
					Margin = new Thickness(7d, 0d, 0d, 0d)
				};
				Grid.SetColumn(stackPanel, 1);
				grid.Children.Add(stackPanel);
				stackPanel.Children.Add(Skin.Caption(lg.Country, 13d, "#ACB5C5", false));
				// The invariant culture keeps the day line in English, such as "Saturday · 14
				// Jun".
				stackPanel.Children.Add(Skin.Caption(owner.matchDay.ToString("dddd · dd MMM", CultureInfo.InvariantCulture), 16d, "#FFFFFF", true));
				stackPanel.Children.Add(Skin.Caption(state, 12d, "#96C948", false));
				matches.Children.Clear();
				scroll.ScrollToTop();
				// Before data arrives, or after a failed fetch, the state text is the only body
				// content.
				if (data == null)
				{
					matches.Children.Add(Skin.Text(state, 15d, "#F3EDEE", false));
					return;
				}
				List<Listing> list = MatchGuide.Select(data.Rows, owner.matchLeague, owner.matchDay).ToList();
				if (list.Count == 0)
				{
					matches.Children.Add(Skin.Text("No matches for this league on the selected day.", 15d, "#ABB4C4", false));
					return;
				}
				foreach (Listing match in list)
				{
					Grid line = new Grid();
					// Five star columns hold kickoff, home team, score, away team and status.
					foreach (double num in new double[] { 0.65, 2.2, 0.75, 2.2, 0.92 })
					{
						line.ColumnDefinitions.Add(new ColumnDefinition
						{
							Width = Skin.Star(num)
						});
					}
					int column = 0;
					foreach (ValueTuple<string, string> cell in new ValueTuple<string, string>[]
					{
						new ValueTuple<string, string>(match.Kickoff, "#9DEA26"),
						new ValueTuple<string, string>(match.HomeTeam, "#FFFFFF"),
						new ValueTuple<string, string>((match.Score != "") ? match.Score : "vs", "#BBC2D1"),
						new ValueTuple<string, string>(match.AwayTeam, "#FFFFFF"),
						new ValueTuple<string, string>(match.Status, "#9AA6B9")
					})
					{
						// The status column uses size 10 and the others 15; only kickoff is bold.
						TextBlock textBlock = Skin.Caption(cell.Item1, (column == 4) ? 10 : 15, cell.Item2, column == 0);
						// Home team and status align right and kickoff and away team left, so the
						// team names sit against the centred score.
						textBlock.TextAlignment = column switch
						{
							1 or 4 => TextAlignment.Right,
							0 or 3 => TextAlignment.Left,
							_ => TextAlignment.Center,
						};
						Grid.SetColumn(textBlock, column++);
						line.Children.Add(textBlock);
					}
					ListBoxItem row = new ListBoxItem
					{
						Style = (Style)owner.home.FindResource("MatchRow"),
						Content = line
					};
					row.Focusable = true;
					AutomationProperties.SetName(row, match.Title);
					// Clicking a row gives it keyboard focus so mouse and keyboard selection
					// match.
					row.MouseLeftButtonDown += (_, _) => row.Focus();
					matches.Children.Add(row);
				}
			}

			internal async Task Load()
			{
				try
				{
					// Consumed once, like forceCinemaFacts, so later renders do not keep forcing a
					// refresh.
					bool force = owner.forceFeed;
					owner.forceFeed = false;
					// The lambda is passed as the loader Fetch can call with its own token for the
					// "matchday"/"this" feed.
					data = await FeedStore.Fetch(BoxSource.ResolveRoot(), "matchday", "this", today, force, (CancellationToken t) => Metadata.Get("matchday", "this", t), ct);
					ct.ThrowIfCancellationRequested();
					state = data.Offline ? "Offline · saved schedule" : "Schedule cached for today";
					// One crest per competition fills the matching emblem image for the league
					// buttons.
					foreach (Listing crest in data.Rows.Where(r => r.Crest != "").DistinctBy(r => r.Competition))
					{
						if (emblems.TryGetValue(crest.Competition, out Image? emblem) && !owner.options.Lite)
						{
							Home.LoadArt(emblem, crest.Crest, ct, null, 360, null, false, false);
						}
					}
					Render();
				}
				catch (OperationCanceledException)
				{
				}
				catch
				{
					if (ct.IsCancellationRequested)
					{
						return;
					}
					state = "Schedule unavailable";
					Render();
					// Added after Render, which clears matches, so the Retry button stays below
					// the state text.
					matches.Children.Add(owner.FeatureButton("Retry", "SportButton", new Action(Retry), (string?)null));
				}
			}

			internal void Retry()
			{
				owner.forceFeed = true;
				owner.ShowHome();
			}
		}

		private sealed class LeaguePick
		{
			public League league;
			public MatchBoard board;

			internal void Select()
			{
				// Only the selection changes; Render redraws from the data already loaded.
				board.owner.matchLeague = league.Code;
				board.Render();
			}
		}

		private sealed class DayPick
		{
			public DateTime date;
			public MatchBoard board;

			internal void Select()
			{
				// Like LeaguePick, this redraws without fetching again.
				board.owner.matchDay = date;
				board.Render();
			}
		}

		private sealed partial class FilterMetadataWatch
		{
			public CancellationToken ct;
			public Skin owner;
			public Place origin;
			public string media;
			public string folder;
			public SectionDirectory api;
			public FilterMetadataQueue queue;
			/// <summary>
			/// Maps a string and a token to PosterFacts for the filter metadata queue.
			/// </summary>
			public Func<string, CancellationToken, Task<PosterFacts>> lookup;
		}
	}
}
