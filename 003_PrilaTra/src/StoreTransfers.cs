using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrilaTra;

/// <summary>A transfer the service refused or answered wrongly; the page shows the message as is.</summary>
internal sealed class StoreTransferException(string message) : IOException(message);

/// <summary>
/// The Setup Transfer page's calls. Redeeming is the exchange TransferClient already makes
/// (register, redeem, confirm); creating hands back the service's own reply, whose code and
/// expiry the page reads itself.
/// </summary>
internal static class StoreTransfers
{
    /// <summary>Asks for a one-time code that moves this device's licence; identity is its device address.</summary>
    internal static async Task<string> CreateAsync(string identity, CancellationToken ct)
    {
        using var web = RelayCore.Client();
        using var request = new HttpRequestMessage(HttpMethod.Post,
            "https://api.player-service.example/v1/device/transfer/create")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { mac_address = identity,
                platform = "windows" }), Encoding.UTF8, "application/json"),
        };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.UserAgent.ParseAdd("GALRETO-Player-Windows/1.1.48");
        // The same 16-second deadline and 64 KB body cap as TransferClient.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(16));
        using var response = await web.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            linked.Token);
        await response.Content.LoadIntoBufferAsync(65536).WaitAsync(linked.Token);
        var body = await response.Content.ReadAsStringAsync(linked.Token);
        if (!response.IsSuccessStatusCode)
            throw new StoreTransferException(Refusal(body, (int)response.StatusCode));
        return body;
    }

    /// <summary>Moves the licence behind code onto this device; fails unless the service confirms it.</summary>
    internal static async Task RedeemAsync(string code, string mac, string proof, CancellationToken ct)
    {
        using var web = RelayCore.Client();
        await new TransferClient(web).Execute(mac, proof, code, ct);
    }

    // The error codes a create can meet, worded as TransferClient words them.
    static string Refusal(string body, int status)
    {
        string? error = null;
        try { error = (JsonNode.Parse(body) as JsonObject)?["error"]?.ToString(); }
        catch (JsonException) { }
        return error switch
        {
            "transfer_limit_reached" => "Transfer limit reached.",
            "license_not_active" or "trial_not_transferable" => "An active license is required.",
            "source_proof_invalid" => "The service could not verify this device.",
            _ => $"Transfer service returned HTTP {status}.",
        };
    }
}
