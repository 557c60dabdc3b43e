namespace PrilaTra;

/// <summary>
/// The text behind a diagnostic console: the whole report is set at once and typed out from the
/// elapsed tick count, so a view that missed timer ticks while hidden catches up on its next one.
/// </summary>
internal sealed class DiagnosticTerminal
{
    private const double CharactersPerMs = 0.6;
    private string text = "";
    private int typed;
    private long since;

    /// <summary>
    /// Sections are separated by one blank line; each line is kept as given.
    /// </summary>
    internal static string Report(IEnumerable<IEnumerable<string>> sections) =>
        string.Join("\n\n", sections.Select(lines => string.Join("\n", lines)));

    internal void Set(string next, long now)
    {
        int shown = Shown(now);
        // A report that only grows (progress updates, a console gaining lines) keeps typing from
        // where it is; any other change starts again from the first character.
        typed = next.AsSpan().StartsWith(text.AsSpan(0, shown), StringComparison.Ordinal) ? shown : 0;
        text = next;
        since = now;
    }

    internal string Advance(long now, bool instant)
    {
        if (instant) { typed = text.Length; since = now; }
        return text[..Shown(now)];
    }

    private int Shown(long now) =>
        (int)Math.Min(text.Length, typed + Math.Max(0, now - since) * CharactersPerMs);
}
