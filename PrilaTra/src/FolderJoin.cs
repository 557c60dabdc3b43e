namespace PrilaTra;

/// <summary>
/// Provider facts a playlist row is joined to while its index is built: the provider title id,
/// the series name (empty outside series) and the provider folders listing that title, in provider
/// order. Ambiguous marks a row that two series claim, so it joins neither.
/// </summary>
internal sealed record FolderJoin(string Id, string Show, string[] Folders, bool Ambiguous = false);
