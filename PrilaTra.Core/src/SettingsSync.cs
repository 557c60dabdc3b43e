namespace PrilaTra.Core;

/// <summary>Clock for synced settings.</summary>
public static class SettingsSync
{
    /// <summary>
    /// Stamps are Unix milliseconds in UTC, so copies made on devices in different time zones
    /// still order correctly.
    /// </summary>
    public static long UtcMilliseconds() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
