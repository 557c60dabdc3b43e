using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The Recently Played wall: the visible playlists' history as a six-column card wall with the
    /// Movies, Series and Live tabs below it. RecentWallView draws the cards of the current tab and RecentTabChoice switches
    /// tabs; the wall opens on the remembered tab while it still has rows.
    /// </summary>
    private Grid RecentWall(CancellationToken ct)
    {
        var view = new RecentWallView { owner = this, ct = ct };
        view.all = HistoryEntries().ToArray();
        view.pages = Enumerable.Range(0, 3).Select(tab => HistoryWallModel.Page(view.all, tab)).ToArray();
        recentTab = NativeHistory.InitialTab(view.all, recentTab);
        var root = new Grid { Background = Brushes.Black };
        Rows(root, GridLength.Auto, Star(1), GridLength.Auto);
        var title = Caption(L("RECENTLY PLAYED", "اخیراً پخش‌شده"), 28, "#FFFFFF", true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 22, 0, 12);
        Row(root, title, 0);
        var stage = new Grid { Margin = new Thickness(24, 0, 24, 0) };
        Row(root, stage, 1);
        view.wall = new UniformGrid { Columns = 6 };
        stage.Children.Add(view.wall);
        view.hint = Text("", 16, "#C8B8C0");
        view.hint.HorizontalAlignment = HorizontalAlignment.Center;
        view.hint.VerticalAlignment = VerticalAlignment.Center;
        stage.Children.Add(view.hint);
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 18) };
        Row(root, tabs, 2);
        view.buttons = new Button[3];
        string[] kinds = ["Movie", "Series", "Live"];
        for (var tab = 0; tab < 3; tab++)
        {
            var choice = new RecentTabChoice { tab = tab, view = view };
            var button = FeatureButton(KindCaption(kinds[tab]), "RecentCategoryTab", choice.Select);
            button.PreviewKeyDown += choice.OnPreviewKeyDown;
            view.buttons[tab] = button;
            tabs.Children.Add(button);
        }
        root.Loaded += view.OnLoaded;
        view.ShowTab();
        return root;
    }
}
