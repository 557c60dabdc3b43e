using System.Text.Json;

namespace PrilaTra.Tests.Device;

public class DeviceAccessTests
{
    const string Mac = "02:00:00:00:00:01";

    /// <summary>A device configuration answer as ProviderPanel.Inventory reads it.</summary>
    static JsonElement Answer(string device, string allowed = "true", string mac = Mac) => JsonDocument.Parse($$$"""
        {"version":1,"config_version":7,"playlists":[],"allowed":{{{allowed}}},
         "device":{"mac":"{{{mac}}}","allowed":{{{allowed}}},"active":{{{allowed}}},{{{device}}}}}
        """).RootElement;

    [Fact]
    public async Task The_device_configuration_of_an_expired_trial_is_refused()
    {
        var expired = Answer("""
            "status":"trial","expires_at":"2020-01-31"
            """);

        // Inventory refuses the expired trial with a generic message, while Parse still reads its
        // state.
        var refusal = await Assert.ThrowsAsync<InvalidDataException>(() => new ProviderPanel(new HttpClient()).Inventory(Mac, default, expired));

        Assert.Equal("Incomplete or inactive device configuration.", refusal.Message);
        var state = DeviceAccessClient.Parse(expired, Mac);
        Assert.Equal(("Trial", "Expired"), (state.State, state.Label(DateTimeOffset.UtcNow)));
        // A bare date allows the whole day, up to the next midnight UTC.
        Assert.Equal(new DateTimeOffset(2020, 2, 1, 0, 0, 0, TimeSpan.Zero), state.Expiry);
        Assert.False(DeviceAccessState.AllowsPlayback(state, DateTimeOffset.UtcNow));
        // One minute before that midnight, playback is still allowed.
        Assert.True(DeviceAccessState.AllowsPlayback(state, new DateTimeOffset(2020, 1, 31, 23, 59, 0, TimeSpan.Zero)));
    }

    /// <summary>
    /// Store and free licences with a null expiry both play. A refusal with allowed false reads as
    /// Expired.
    /// </summary>
    [Theory]
    [InlineData("\"status\":\"active\",\"access_source\":\"store\",\"expires_at\":null", "true", "Active", true)]
    [InlineData("\"status\":\"active\",\"access_source\":\"free\",\"expires_at\":null", "true", "Free", true)]
    [InlineData("\"status\":\"expired\"", "false", "Expired", false)]
    public void A_device_answer_gives_the_state_the_service_decided(string device, string allowed, string state, bool plays)
    {
        var decision = DeviceAccessClient.Parse(Answer(device, allowed), Mac);

        Assert.Equal(state, decision.Label(DateTimeOffset.UtcNow));
        Assert.Equal(plays, DeviceAccessState.AllowsPlayback(decision, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// The refused answers are another MAC, an active licence without an expires_at key (a null
    /// must be explicit), a trial with no expiry, a free grant with an expiry, and an unknown
    /// refusal status.
    /// </summary>
    [Theory]
    [InlineData("\"status\":\"active\",\"access_source\":\"store\",\"expires_at\":null", "true", "02:00:00:00:00:02", "did not identify this device")]
    [InlineData("\"status\":\"active\",\"access_source\":\"store\"", "true", Mac, "did not report the licence expiry")]
    [InlineData("\"status\":\"trial\",\"expires_at\":null", "true", Mac, "Unrecognized device access grant")]
    [InlineData("\"status\":\"active\",\"access_source\":\"free\",\"expires_at\":\"2999-01-01\"", "true", Mac, "Unrecognized device access grant")]
    [InlineData("\"status\":\"unknown\"", "false", Mac, "Unrecognized device refusal")]
    public void An_answer_that_does_not_state_a_clear_decision_is_refused(string device, string allowed, string mac, string message)
    {
        var error = Assert.Throws<DeviceAccessException>(() => DeviceAccessClient.Parse(Answer(device, allowed, mac), Mac));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void Conflicting_flags_are_refused()
    {
        // active false beside allowed true contradicts itself, and Parse refuses the answer rather
        // than picking a flag.
        var answer = JsonDocument.Parse($$$"""
            {"allowed":true,"device":{"mac":"{{{Mac}}}","allowed":true,"active":false,"status":"active","access_source":"store","expires_at":null}}
            """).RootElement;

        Assert.Throws<DeviceAccessException>(() => DeviceAccessClient.Parse(answer, Mac));
    }
}
