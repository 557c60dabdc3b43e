namespace PrilaTra;

/// <summary>One step of the trail followed from title to person to title.</summary>
internal sealed record Credit(string Kind, string Id, string Name, string Character);
