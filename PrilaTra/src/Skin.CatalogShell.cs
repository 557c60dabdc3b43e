using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace PrilaTra;

/// <summary>
/// What the catalog page takes from the shell: the UI dispatcher, catalog art addresses, live
/// channel logos, folder visibility for posters, the pointer test, the move beat and the catalog
/// event log.
/// </summary>
internal sealed partial class Skin
{
    // Tick of the last keyboard or pointer move on the catalog; 0 until the first one.
    long moveBeatTick;

    /// <summary>The dispatcher of the window the skin is attached to.</summary>
    Dispatcher Dispatcher => window.Dispatcher;

    /// <summary>A catalog art value of the selected profile resolved against its provider.</summary>
    string Exact(string value) => Home.CatalogAddress(value, ProviderFor(Selected)?.Item2.Server, Selected);

    /// <summary>Whether a poster folder of the open tab is visible for the selected profile.</summary>
    Func<string, bool> PosterPointer
    {
        get
        {
            Func<string, string, bool> visible = VisibilityFilter(Selected, false);
            string kind = trail.Now.Tab == "series" ? "Series" : "Movie";
            return folder => visible(kind, folder);
        }
    }

    /// <summary>Loads a live channel's logo into its row.</summary>
    Task PaintChannel(Tile tile, Image logo, CancellationToken ct) => Home.LoadArt(logo, Exact(tile.Logo), ct, null, 160, null, true, false);

    static bool PointerInArea(Point pointer, Rect area) => area.Contains(pointer);

    /// <summary>Marks a move now, so keys that follow within the beat count as part of it.</summary>
    void RecordBeat() => moveBeatTick = Environment.TickCount64;

    /// <summary>Writes one catalog event, a JSON object, to the program log.</summary>
    static void Log(string json) => Hook.Log("CATALOG_EVENT " + json);

    /// <summary>A profile id as logs may carry it: the first 12 hex digits of its SHA-256.</summary>
    static string Redact(string id) => FavoriteShelf.Hash(id)[..12];

    static string Json(bool value) => JsonSerializer.Serialize(value);

    /// <summary>The name the season and episode lists call Focus(ListBox) by (Skin.SmallHelpers).</summary>
    static bool FocusSelected(ListBox list) => Focus(list);

    /// <summary>
    /// The element itself or its nearest ancestor of type T; visual parents are followed, and
    /// logical parents where an element (text content) has no visual one.
    /// </summary>
    static T Like<T>(object source) where T : DependencyObject
    {
        for (DependencyObject d = source as DependencyObject; d != null;
             d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T match) return match;
        return null;
    }
}
