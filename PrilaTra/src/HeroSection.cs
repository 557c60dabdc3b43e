namespace PrilaTra;

/// <summary>One box-office chart in the home hero: the Metadata.BoxTabs id, its label and its titles.</summary>
internal sealed record HeroSection(string Key, string Label, IReadOnlyList<Listing> Items);

/// <summary>
/// The hero's slide order: every title of every section, sections in the order given. Stepping
/// wraps at both ends.
/// </summary>
internal sealed class BoxRotation
{
    readonly (HeroSection, Listing)[] slides;
    int at;

    internal BoxRotation(IEnumerable<HeroSection> sections) =>
        slides = sections.SelectMany(s => s.Items.Select(item => (s, item))).ToArray();

    /// <summary>Null when no section has a title, which makes the hero show its retry message.</summary>
    internal (HeroSection, Listing)? Current => slides.Length == 0 ? null : slides[at];

    internal bool CanAdvance => slides.Length > 1;

    internal void Next()
    {
        if (slides.Length != 0) at = (at + 1) % slides.Length;
    }

    internal void Previous()
    {
        if (slides.Length != 0) at = (at + slides.Length - 1) % slides.Length;
    }
}
