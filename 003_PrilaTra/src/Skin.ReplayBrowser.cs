namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The replay guide's state. Skin.37.cs holds the same fields on its closure class kw; this is
    /// the name ReplayGuide (Skin.19.cs) fills and Skin.38.cs reads.
    /// </summary>
    private sealed partial class ReplayBrowser
    {
        public M3uArchive template;
        public object c;
        public Skin dnu;
        public System.Windows.Controls.TextBlock status;
        public Place p;
        public System.Threading.CancellationToken ct;
        public System.Windows.Controls.StackPanel panel;
        public bool opening;
        public Tile channel;
    }
}
