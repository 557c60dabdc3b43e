namespace PrilaTra;

/// <summary>What the filter metadata observer checks before it draws.</summary>
internal sealed partial class Skin
{
    /// <summary>
    /// True while the page that started the filter metadata work is still shown on the same
    /// folder, so the work stops once the user moves on.
    /// </summary>
    bool Current(Place origin, string folder) => onHome && trail.Now == origin && Position(origin).Group == folder;
}
