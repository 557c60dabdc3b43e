using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace PrilaTra;

/// <summary>What the box-office wall and the filter metadata observer draw with.</summary>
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

    /// <summary>
    /// True while the page that started the filter metadata work is still shown on the same
    /// folder, so the work stops once the user moves on.
    /// </summary>
    bool Current(Place origin, string folder) => onHome && trail.Now == origin && Position(origin).Group == folder;
}
