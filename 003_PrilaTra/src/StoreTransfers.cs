namespace PrilaTra;

/// <summary>A transfer the service refused or answered wrongly; the page shows the message as is.</summary>
internal sealed class StoreTransferException(string message) : IOException(message);

/// <summary>
/// The Setup Transfer page's calls, made through TransferClient: redeeming is its whole exchange
/// (register, redeem, confirm); creating hands back the service's own reply, whose code and expiry
/// the page reads itself.
/// </summary>
internal static class StoreTransfers
{
    /// <summary>Asks for a one-time code that moves this device's licence; identity is its device address.</summary>
    internal static async Task<string> CreateAsync(string identity, CancellationToken ct)
    {
        using var web = RelayCore.Client();
        var reply = await new TransferClient(web).Post("transfer/create",
            new { mac_address = identity, platform = "windows" }, ct);
        return reply.ToJsonString();
    }

    /// <summary>Moves the licence behind code onto this device; fails unless the service confirms it.</summary>
    internal static async Task RedeemAsync(string code, string mac, string proof, CancellationToken ct)
    {
        using var web = RelayCore.Client();
        await new TransferClient(web).Execute(mac, proof, code, ct);
    }
}
