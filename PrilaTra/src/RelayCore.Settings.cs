using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrilaTra;

internal sealed partial class RelayCore
{
    /// <summary>
    /// The hosted copy of this device's settings (a WindowsBackup document), sealed with the
    /// password in the envelope a local backup uses, so either profile can restore the file. It
    /// needs a connected session.
    /// </summary>
    internal async Task<byte[]> SettingsBackup(string password, long stamp)
    {
        var s = CatalogSession ?? throw new IOException("Protected route paused");
        var r = await Request(s.Route("/v1/settings/backup", ("stamp", stamp.ToString(CultureInfo.InvariantCulture))),
            HttpMethod.Get, null, BackupEnvelope.Limit, s.Lifetime.Token, 60);
        Ok(r, "Settings backup");
        var plain = Encoding.UTF8.GetBytes(r.Text);
        try { return BackupEnvelope.Transform(plain, password, true); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Replaces the hosted settings with a sealed backup. A wrong password or an altered file throws
    /// before anything is sent.
    /// </summary>
    internal async Task RestoreSettings(byte[] backup, string password)
    {
        var s = CatalogSession ?? throw new IOException("Protected route paused");
        var plain = BackupEnvelope.Transform(backup, password, false);
        try
        {
            using var document = JsonDocument.Parse(plain);
            var r = await Request(s.Route("/v1/settings/restore"), HttpMethod.Post, document.RootElement, 65_536, s.Lifetime.Token, 60);
            Ok(r, "Settings restore");
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Refreshes the location list unless a refresh is already running or playback is busy. False
    /// when it was skipped.
    /// </summary>
    internal async Task<bool> RefreshDiscoveryIfIdle(CancellationToken ct, Func<bool> playing)
    {
        if (playing() || Interlocked.CompareExchange(ref discovering, 1, 0) != 0) return false;
        try
        {
            if (await Locations(ct) is { Count: > 0 } found) DiscoveredLocations = found;
            return true;
        }
        finally { Volatile.Write(ref discovering, 0); }
    }
}
