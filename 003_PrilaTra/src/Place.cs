namespace PrilaTra;
/// <summary>
/// A page in the screen's navigation. Id and Tab are optional.
/// </summary>
internal sealed record Place(string Page, string Id = "", string Tab = "");
