/*
 * Requests and redeems device transfer codes through an HTTP JSON service. Execute normalizes an
 * optional code, registers the device, then either creates a new code when none is given or
 * redeems the given one, and returns a message for display. Post sends each request under a
 * 16-second limit on top of the caller's token, reads at most 64 KB of reply, and turns error
 * codes in failed replies into IOException messages.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrilaTra;

internal sealed class TransferClient(HttpClient web)
{
    private async Task<JsonObject> Post(string path, object payload, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"https://api.player-service.example/v1/device/{path}")
        {
            Content = new StringContent(JsonSerializer.Serialize(payload),
                System.Text.Encoding.UTF8, "application/json"),
        };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.UserAgent.ParseAdd("GALRETO-Player-Windows/1.1.48");
        // One deadline covers sending, buffering and reading, and caller cancellation still
        // applies.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(TimeSpan.FromSeconds(16));
        // Only headers are awaited here, so the body can be buffered below under a size limit.
        using var response = await web.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, linked.Token);
        // Buffering fails if the body exceeds 64 KB.
        await response.Content.LoadIntoBufferAsync(65536).WaitAsync(linked.Token);
        // The reply must be a JSON object even for failures; malformed JSON throws while parsing.
        var root = JsonNode.Parse(await response.Content.ReadAsStringAsync(linked.Token)) as JsonObject
            ?? throw new InvalidDataException("Invalid transfer response.");
        if (!response.IsSuccessStatusCode)
        {
            // Known error codes map to short messages; anything else reports the HTTP status
            // number.
            var error = root["error"]?.ToString();
            throw new IOException(error switch
            {
                "invalid_transfer_code" or "transfer_code_expired" => "Invalid or expired code.",
                "transfer_limit_reached" => "Transfer limit reached.",
                "same_device" => "Use a different destination device.",
                "license_not_active" or "trial_not_transferable" => "An active license is required.",
                "source_proof_invalid" => "The service could not verify this device.",
                _ => $"Transfer service returned HTTP {(int)response.StatusCode}.",
            });
        }
        return root;
    }

    internal async Task<string> Execute(string mac, string proof, string? code, CancellationToken ct)
    {
        if (code is not null)
        {
            // Surrounding and inner spaces are removed and letters uppercased, e.g. ' ab12 cd34 '
            // becomes AB12CD34, then 6–32 ASCII letters, digits or hyphens are required.
            code = code.Trim().Replace(" ", "").ToUpperInvariant();
            if (code.Length is < 6 or > 32 || !code.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                throw new IOException("Enter a valid transfer code.");
        }
        // Registration runs before every create or redeem call, and a failure stops the transfer.
        await Post("register", new { mac_address = mac, platform = "windows",
            device_name = "GALRETO Windows", app_version = "1.1.48", source_proof = proof }, ct);
        if (code is null)
        {
            var value = await Post("transfer/create", new { mac_address = mac,
                source_proof = proof, platform = "windows" }, ct);
            var issued = value["code"]?.ToString();
            // A missing, blank or longer-than-48-character code is treated as a failed request.
            if (string.IsNullOrWhiteSpace(issued) || issued.Length > 48)
                throw new IOException("The service did not return a code.");
            // The expiry is appended only when the reply contains one.
            return $"Transfer code: {issued}   {(value["expires_at"]?.ToString() is { } expiry ? "Expires: " + expiry : string.Empty)}";
        }
        var root = await Post("transfer/redeem", new { transfer_code = code,
            target_mac = mac, source_proof = proof, platform = "windows" }, ct);
        // Compared as lowercase text, so both JSON true and the string True are accepted.
        if (root["ok"]?.ToString()?.ToLowerInvariant() != "true")
            throw new IOException("Transfer was not confirmed.");
        return "Transfer confirmed by GALRETO. Playlists transferred on the server: " +
            (root["transferred_playlists"]?.ToString() ?? "not reported") + ".";
    }
}
