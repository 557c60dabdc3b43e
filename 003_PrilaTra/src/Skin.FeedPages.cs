using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra;

/// <summary>What the box-office wall, the detail page and the match guide draw with.</summary>
internal sealed partial class Skin
{
    /// <summary>
    /// Fills the poster wall with as many titles as its cells hold, replacing what it showed. The
    /// posters open and regain focus as the wall's own posters do (PosterOpen, FirstFocus).
    /// </summary>
    void RenderBox(UniformGrid wall, List<CinemaWallMovie> movies, Place p, CancellationToken ct)
    {
        var view = new CinemaWall { tab = p.Tab == "" ? "shows" : p.Tab, owner = this, p = p, ct = ct, wall = wall, stage = (Grid)wall.Parent };
        wall.Children.Clear();
        Button? first = null;
        int index = 0;
        foreach (Listing listing in movies.Take(wall.Rows * wall.Columns))
        {
            // Ids are "boxoffice:<tab>/<position>", the keys details and lastCinema share.
            var open = new PosterOpen { view = view, id = "boxoffice:" + view.tab + "/" + (index++) };
            details[open.id] = listing;
            Grid face = Stage("#0C101B");
            var art = new Image { Stretch = Stretch.UniformToFill };
            face.Children.Add(art);
            var stops = new GradientStopCollection
            {
                new GradientStop(Colors.Transparent, 0), new GradientStop(Colors.Transparent, 0.52),
                new GradientStop(Color.FromArgb(235, 0, 0, 0), 1),
            };
            face.Children.Add(new Border { Background = new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1)) });
            TextBlock title = Caption(listing.Title, Math.Clamp(home.ActualWidth / 84, 13, 24), "#FFFFFF", true);
            title.VerticalAlignment = VerticalAlignment.Bottom;
            title.TextWrapping = TextWrapping.Wrap;
            title.MaxHeight = 68;
            title.Margin = new Thickness(8, 3, 7, 8);
            face.Children.Add(title);
            Button button = FeatureButton(listing.Title, "CinemaPoster", open.Open, face);
            wall.Children.Add(button);
            // Returning from a detail page focuses the poster that was opened.
            if (open.id == lastCinema || first == null) first = button;
            if (!options.Lite && listing.Art != "") _ = Home.LoadArt(art, listing.Art, ct, null, 480, null, false, false);
        }
        if (first != null)
            view.stage.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(new FirstFocus { view = view, target = first }.Apply));
    }

    /// <summary>Feed artwork for the page being shown; lite mode and empty addresses load nothing.</summary>
    void LoadFeedArt(Image image, string address, int width)
    {
        if (!options.Lite && address != "") _ = Home.LoadArt(image, address, pageRequest!.Token, null, width, null, false, false);
    }

    /// <summary>The line a feed list shows in place of rows it does not have.</summary>
    TextBlock Empty(string message) => Text(message, 15, "#ABB4C4", false);

    /// <summary>
    /// One competition's matches as rows of kickoff, teams, score and status, or the empty line
    /// when the day has none.
    /// </summary>
    UIElement MatchGuideSwimlane(IReadOnlyList<Listing> items, DateTime now)
    {
        var lane = new StackPanel();
        if (items.Count == 0)
        {
            lane.Children.Add(Empty("No matches for this league on the selected day."));
            return lane;
        }
        foreach (Listing match in items)
        {
            var line = new Grid();
            foreach (double share in new[] { 0.65, 2.2, 0.75, 2.2, 0.92 })
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = Star(share) });
            int column = 0;
            foreach (var (text, color) in new[] { (match.Kickoff, "#9DEA26"), (match.HomeTeam, "#FFFFFF"),
                (match.Score != "" ? match.Score : "vs", "#BBC2D1"), (match.AwayTeam, "#FFFFFF"), (match.Status, "#9AA6B9") })
            {
                TextBlock cell = Caption(text, column == 4 ? 10 : 15, color, column == 0);
                // The teams lean towards the score between them.
                cell.TextAlignment = column switch { 1 or 4 => TextAlignment.Right, 0 or 3 => TextAlignment.Left, _ => TextAlignment.Center };
                Grid.SetColumn(cell, column++);
                line.Children.Add(cell);
            }
            var row = new ListBoxItem { Style = (Style)home.FindResource("MatchRow"), Content = line, Focusable = true };
            AutomationProperties.SetName(row, match.Title);
            row.MouseLeftButtonDown += (_, _) => row.Focus();
            lane.Children.Add(row);
        }
        return lane;
    }

    /// <summary>
    /// True while the page that started the filter metadata work is still shown on the same
    /// folder, so the work stops once the user moves on.
    /// </summary>
    bool Current(Place origin, string folder) => onHome && trail.Now == origin && Position(origin).Group == folder;
}
