using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrilaTra;

/// <summary>
/// The VOD wall steps of the built-in self-test. They read the wall through CatalogProbe, the
/// probe the wall checks already share, so both see the same visible titles and bounds.
/// </summary>
internal sealed partial class Skin
{
    CatalogProbe WallProbe() => new() { skin = this, kind = "VOD wall" };

    /// <summary>The poster buttons now visible on the wall, in layout order.</summary>
    Button[] Cards() => WallProbe().VisibleTitles();

    /// <summary>A control's bounds in window coordinates.</summary>
    Rect RectOf(Button b) => WallProbe().TitleBounds(b);

    /// <summary>
    /// The text of the catalog text block named so, by element name or automation id or name.
    /// </summary>
    string TextOf(string name)
    {
        window.UpdateLayout();
        return Logical(home.Deck).OfType<TextBlock>()
            .First(t => t.Name == name || AutomationProperties.GetAutomationId(t) == name || AutomationProperties.GetName(t) == name).Text;
    }

    /// <summary>One wheel step over the first poster; throws when it is not handled as expected.</summary>
    void Wheel(int delta, bool handled = true) => WallProbe().Wheel(delta, handled);

    /// <summary>Waits until exactly count posters are visible and enabled, one of them named unique if given.</summary>
    Task WaitVodFixture(int count, string unique = null) => WallProbe().WaitForTitles(count, unique);

    /// <summary>Presses a key on the wall's page strip, as the keyboard would.</summary>
    void PageStripKey(Key key) => new CatalogProbe { skin = this, stripSource = PresentationSource.FromVisual(NamedButton("1")) }.PressKey(key);
}
