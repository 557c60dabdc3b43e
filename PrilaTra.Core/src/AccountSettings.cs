namespace PrilaTra.Core;

/// <summary>
/// Where one playlist comes from: an M3U address, or an Xtream server with its credentials.
/// </summary>
public sealed class AccountSettings
{
    public string M3uUrl { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string EpgUrl { get; set; } = "";
    public string PreferredPlayerPath { get; set; } = "";

    public AccountSettings Clone() => (AccountSettings)MemberwiseClone();
}
