/*
 * Caches one built export section per kind, tied to a single directory object and scope; saving
 * under a different directory or scope drops every entry first. A hit also needs the same rows
 * object and a matching hidden list.
 */
namespace PrilaTra;

sealed class ExportSectionCache
{
    SectionDirectory? directory;
    string accountScope   = "";
    readonly Dictionary<string,Hit> entries = new();

    internal ExportSection? Read(System.Collections.IEnumerable rows, SectionDirectory? api, string scope, string kind, IReadOnlyList<string> hidden)
    {
        if (!ReferenceEquals(directory, api) || accountScope != scope) return null;
        if (!entries.TryGetValue(kind, out Hit? hit) || !ReferenceEquals(hit.Source, rows) ||
            !hidden.SequenceEqual(hit.Hidden, StringComparer.OrdinalIgnoreCase)) return null;
        // With a directory, an entry expires 300000 ms (five minutes) after saving; without one,
        // it never expires.
        return api is null || Environment.TickCount64 - hit.At < 300000 ? hit.Section : null;
    }

    internal void Save(System.Collections.IEnumerable rows, SectionDirectory? api, string scope, string kind, IReadOnlyList<string> hidden, ExportSection section)
    {
        if (!ReferenceEquals(directory, api) || accountScope != scope)
        { entries.Clear(); directory = api; accountScope = scope; }
        // Copying hidden keeps later edits to the caller's list out of the comparison.
        entries[kind] = new(rows, section, hidden.ToArray(), Environment.TickCount64);
    }

    internal void Clear() { entries.Clear(); directory = null; accountScope = ""; }
    sealed record Hit(System.Collections.IEnumerable Source, ExportSection Section, string[] Hidden, long At);
}
