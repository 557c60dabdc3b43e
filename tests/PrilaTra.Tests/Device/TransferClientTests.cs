using System.Net;
using System.Text.Json.Nodes;

namespace PrilaTra.Tests.Device;

public class TransferClientTests
{
    const string Mac = "02:00:00:00:00:01";

    [Fact]
    public async Task A_transfer_code_is_made_after_registering_with_the_device_proof()
    {
        // The handler runs once per request, so bodies collects every JSON body sent.
        var bodies = new List<JsonObject>();
        using var service = new Loopback(r =>
        {
            bodies.Add((JsonObject)JsonNode.Parse(new StreamReader(r.InputStream).ReadToEnd())!);
            return r.Url!.AbsolutePath == "/v1/device/register" ? (200, "{}") : (200, """{"code":"AB12-CD34","expires_at":"2030-01-01T00:00:00Z"}""");
        });

        // A null code asks for a new transfer code to be created.
        var shown = await new TransferClient(service.Https()).Execute(Mac, "proof", null, default);

        Assert.StartsWith("Transfer code: AB12-CD34", shown);
        Assert.EndsWith("Expires: 2030-01-01T00:00:00Z", shown);
        // Registration always comes first. Requests is read under its lock because the server adds
        // to it.
        lock (service.Requests) Assert.Equal(["/v1/device/register", "/v1/device/transfer/create"], service.Requests);
        // Both calls carry the device proof and the MAC.
        Assert.All(bodies, body => Assert.Equal(("proof", Mac), (body["source_proof"]?.ToString(), body["mac_address"]?.ToString())));
    }

    /// <summary>
    /// A 410, any other failing status and an unconfirmed 200 each map to one fixed message for the
    /// user.
    /// </summary>
    [Theory]
    [InlineData(410, """{"error":"transfer_code_expired"}""", "Invalid or expired code.")]
    [InlineData(500, """{"error":"overloaded"}""", "Transfer service returned HTTP 500.")]
    [InlineData(200, """{"ok":false}""", "Transfer was not confirmed.")]
    public async Task A_refused_redeem_is_worded_for_the_user(int status, string answer, string message)
    {
        using var service = new Loopback(r => r.Url!.AbsolutePath == "/v1/device/register" ? (200, "{}") : (status, answer));

        // " ab12 cd34 " with spaces and lowercase letters is accepted, because the redeem call is
        // reached.
        var error = await Assert.ThrowsAsync<IOException>(() => new TransferClient(service.Https()).Execute(Mac, "proof", " ab12 cd34 ", default));

        Assert.Equal(message, error.Message);
        lock (service.Requests) Assert.Equal(["/v1/device/register", "/v1/device/transfer/redeem"], service.Requests);
    }

    [Fact]
    public async Task A_malformed_code_is_refused_before_anything_is_sent()
    {
        using var service = new Loopback("{}");

        // The slash makes the code invalid before registration, so no request is sent.
        var error = await Assert.ThrowsAsync<IOException>(() => new TransferClient(service.Https()).Execute(Mac, "proof", "ab/12", default));

        Assert.Equal("Enter a valid transfer code.", error.Message);
        lock (service.Requests) Assert.Empty(service.Requests);
    }

    [Fact]
    public async Task A_refused_registration_stops_the_transfer()
    {
        using var service = new Loopback(_ => (403, """{"error":"source_proof_invalid"}"""));

        // A 403 on registration stops the flow before any transfer call.
        var error = await Assert.ThrowsAsync<IOException>(() => new TransferClient(service.Https()).Execute(Mac, "proof", null, default));

        Assert.Equal("The service could not verify this device.", error.Message);
        lock (service.Requests) Assert.Equal(["/v1/device/register"], service.Requests);
    }
}
