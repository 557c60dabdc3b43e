using System.Threading.Tasks;
using System.Windows.Controls;

namespace PrilaTra;

internal sealed partial class Skin
{
    // The favourites check finds its buttons through FavoriteProbe: Ask waits for an enabled
    // button of that name (and, when given, that owner's wall entry); Any tells whether one shows.
    private Task<Button> Ask(string name, string ownerLabel = null) => new FavoriteProbe { skin = this }.FindButton(name, ownerLabel);

    private bool Any(string name) => new FavoriteProbe { skin = this }.ButtonVisible(name);
}
