namespace PrilaTra;
internal sealed class Trail
{
    public List<Place> Items { get; } = [new("home")];
    public Place Now => Items[^1];
    public bool Back()
    {
        // The first entry is never removed, so Now always has a page to return.
        if (Items.Count <= 1) return false;
        Items.RemoveAt(Items.Count - 1);
        return true;
    }
    /// <summary>
    /// Pushing the current place again is ignored, so repeated navigation adds no duplicate
    /// entries.
    /// </summary>
    public void Push(Place p) { if (Now != p) Items.Add(p); }
    /// <summary>
    /// Puts p in place of the current entry; true when that changed the current place.
    /// </summary>
    public bool Set(Place p)
    {
        var moved = Now != p;
        Items[^1] = p;
        return moved;
    }
    public void Restore(IEnumerable<Place> s)
    {
        Items.Clear();
        Items.AddRange(s);
        // An empty restore falls back to home so the trail is never empty.
        if (Items.Count == 0) Items.Add(new("home"));
    }
}
