/*
 * Asks a remote device service whether this machine may play, and turns its JSON answer into a
 * DeviceAccessState. Check issues a GET for the device config. On a 404 that marks the device as
 * unprovisioned, it registers the device with a proof string and asks again. Parsing is strict: a
 * missing field, a conflicting flag, an unknown status or a wrong MAC throws DeviceAccessException
 * instead of guessing. Blocked, Label and AllowsPlayback then judge the returned state against the
 * current time on every call.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PrilaTra;

internal sealed record DeviceAccessState(string State, DateTimeOffset? Expiry, DateTimeOffset Verified)
{
    /// <summary>
    /// Held until the first answer of this run: it blocks like any state the service did not
    /// grant.
    /// </summary>
    internal static readonly DeviceAccessState PendingFirstPull = new("Awaiting verification", null, DateTimeOffset.MinValue);

    /// <summary>
    /// The service could not be reached or gave no usable answer. It blocks until a check
    /// succeeds.
    /// </summary>
    internal static readonly DeviceAccessState Contact = new("Contact support", null, DateTimeOffset.MinValue);

    /// <summary>
    /// Only Active, Trial and Free grant access, and even these block once Expiry is at or before
    /// now. For example, a Trial whose expiry passed an hour ago is blocked, and Label reports it
    /// as Expired.
    /// </summary>
    internal bool Blocked(DateTimeOffset now) =>
        State is not ("Active" or "Trial" or "Free") || (Expiry is { } end && end <= now);

    /// <summary>
    /// Only Active and Trial are relabelled. Free never carries an expiry from Parse, and refused
    /// states already name themselves.
    /// </summary>
    internal string Label(DateTimeOffset now) =>
        State is ("Active" or "Trial") && Expiry is { } end && end <= now
            ? "Expired"
            : State;

    internal static bool AllowsPlayback(DeviceAccessState? receipt, DateTimeOffset now) =>
        receipt is not null && !receipt.Blocked(now);
}

internal sealed record DeviceConfig(DeviceAccessState Decision, JsonElement Payload);

/// <summary>
/// Derives from IOException, so callers that catch I/O failures also catch bad service answers.
/// </summary>
internal sealed class DeviceAccessException(string message) : IOException(message);

internal sealed class DeviceAccessClient(HttpClient http)
{
    private static readonly Uri api = new("https://api.device-service.example");

    /// <summary>
    /// One 12-second deadline, linked to the caller's token, covers both the send and the whole
    /// body read. The status comes back unchecked, and callers decide what each code means.
    /// </summary>
    private async Task<(int Status, byte[] Body)> Request(
        string path, object? payload, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        using var req = new HttpRequestMessage(payload is null ? HttpMethod.Get : HttpMethod.Post,
            new Uri(api, path));
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        req.Headers.UserAgent.ParseAdd("GALRETO-Player-Windows/1.1.48");
        if (payload is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // Reading from the headers onward lets the loop below enforce its size cap while the body
        // streams in, instead of buffering an unbounded body first.
        using var response = await http.SendAsync(
            req, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int n;
        while ((n = await stream.ReadAsync(buffer, deadline.Token)) > 0)
        {
            // The check runs before the write, so a body of exactly 1,048,576 bytes passes and one
            // more byte throws.
            if (output.Length + n > 1_048_576)
                throw new DeviceAccessException("Device response was too large.");
            output.Write(buffer, 0, n);
        }
        return ((int)response.StatusCode, output.ToArray());
    }

    /// <summary>
    /// A missing, null or blank expiry means no expiry, and a non-string value throws. A plain day
    /// D becomes midnight UTC at the start of D+1, so access lasts through all of D.
    /// DateOnly.MaxValue is excluded because adding a day would overflow, so it falls through to
    /// the general parse. That parse treats timestamps without an offset as UTC.
    /// </summary>
    internal static DateTimeOffset? Expiration(JsonElement device)
    {
        if (!device.TryGetProperty("expires_at", out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new DeviceAccessException("Unrecognized device expiry.");
        var text = value.GetString()?.Trim() ?? "";
        if (text.Length == 0) return null;
        if (DateOnly.TryParseExact(text, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var day) &&
            day != DateOnly.MaxValue)
            return new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue,
                DateTimeKind.Utc));
        if (DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal, out var end))
            return end;
        throw new DeviceAccessException("Unrecognized device expiry.");
    }

    /// <summary>
    /// A missing or non-string value yields an empty string, which later fails the MAC and status
    /// matches.
    /// </summary>
    private static string Field(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim()
            : "";

    /// <summary>
    /// Requires a real JSON boolean. A string or missing value counts as an incomplete decision.
    /// </summary>
    private static bool Flag(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw new DeviceAccessException("The service returned an incomplete device decision.");

    /// <summary>
    /// The MAC must match case-insensitively. The top-level allowed flag must agree with both
    /// device flags.
    /// </summary>
    internal static DeviceAccessState Parse(JsonElement root, string mac)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("device", out var device) ||
            device.ValueKind != JsonValueKind.Object ||
            !string.Equals(Field(device, "mac"), mac, StringComparison.OrdinalIgnoreCase))
            throw new DeviceAccessException("The service did not identify this device.");
        var allowed = Flag(root, "allowed");
        if (Flag(device, "allowed") != allowed || Flag(device, "active") != allowed)
            throw new DeviceAccessException("The service returned conflicting device decisions.");
        var raw = Field(device, "status").ToLowerInvariant();
        if (!allowed)
            return new DeviceAccessState(raw switch
            {
                "expired" => "Expired",
                "not_activated" or "not activated" => "Not activated",
                "blocked" or "test_disabled" or "disabled" or "inactive" or "suspended" => "Inactive",
                _ => throw new DeviceAccessException("Unrecognized device refusal.")
            }, null, DateTimeOffset.UtcNow);
        // The key must exist even when its value is null, so an omitted expiry is rejected rather
        // than read as unlimited.
        if (!device.TryGetProperty("expires_at", out _))
            throw new DeviceAccessException("The service did not report the licence expiry.");
        var end = Expiration(device);
        var source = Field(device, "access_source").ToLowerInvariant();
        // Active with the free source needs no expiry, and with an expiry it throws. Active with
        // any other non-empty source may carry one. Trial must carry an expiry.
        var state = raw switch
        {
            "active" when source is "free" && end is null => "Free",
            "active" when source is not "" and not "free" => "Active",
            "trial" when end is not null => "Trial",
            _ => throw new DeviceAccessException("Unrecognized device access grant.")
        };
        return new DeviceAccessState(state, end, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A 404 whose body is not JSON makes the parse throw, and that exception leaves Check.
    /// </summary>
    private static bool UnknownDevice((int Status, byte[] Body) response)
    {
        if (response.Status != 404) return false;
        using var document = JsonDocument.Parse(response.Body);
        return document.RootElement.ValueKind == JsonValueKind.Object &&
               Field(document.RootElement, "error") == "device_not_provisioned";
    }

    /// <summary>
    /// The proof delegate is called only when registration is needed. After registering, the config
    /// is fetched once more, and a second 404 fails the status check below.
    /// </summary>
    internal async Task<DeviceConfig> Check(string mac, Func<string> proof, CancellationToken ct)
    {
        var path = "/v1/device/config?mac=" + Uri.EscapeDataString(mac) + "&platform=windows";
        var response = await Request(path, null, ct);
        if (UnknownDevice(response))
        {
            var registered = await Request("/v1/device/register", new
            {
                mac,
                platform = "windows",
                deviceName = "GALRETO Windows",
                appVersion = "1.1.48",
                proof = proof()
            }, ct);
            if (registered.Status is < 200 or > 299)
                throw new DeviceAccessException("Device registration could not be verified.");
            response = await Request(path, null, ct);
        }
        if (response.Status is not (200 or 403))
            throw new DeviceAccessException("Device verification returned HTTP " + response.Status + ".");
        using var json = JsonDocument.Parse(response.Body);
        var decision = Parse(json.RootElement, mac);
        // A 403 must parse to a blocking state. A 403 that claims a grant is treated as
        // unconfirmed.
        if (response.Status == 403 && !decision.Blocked(DateTimeOffset.UtcNow))
            throw new DeviceAccessException("The service did not confirm device access.");
        // Cloned because the document is disposed when the method returns.
        return new DeviceConfig(decision, json.RootElement.Clone());
    }
}
