/*
 * Holds a panel account's login details and derives a fingerprint of its connection settings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrilaTra;
namespace PrilaTra;
internal sealed record PanelAccount(string Id, string Name, string Address, string User, string Pass,
    bool Xtream)
{
    public bool Stalker { get; init; }
    public bool HasPanelId { get; init; } = true;
    /// <summary>
    /// Id, Name and HasPanelId are left out, so renamed copies of one login share a fingerprint.
    /// </summary>
    internal string Connection => Convert.ToHexString(SHA256.HashData(
        JsonSerializer.SerializeToUtf8Bytes(new[] { Xtream.ToString(), Stalker.ToString(), Address, User, Pass })));
}
