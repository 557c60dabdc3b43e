namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// What a whole-playlist search can look through: one slice per readable section, and the
    /// captions of sections or folders that could not be read, which the results list names.
    /// </summary>
    private sealed partial record SearchInventory(IReadOnlyList<SearchSlice> Slices, IReadOnlyList<string> Unavailable);
}
