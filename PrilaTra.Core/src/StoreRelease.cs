namespace PrilaTra.Core;

/// <summary>Web addresses of the released Windows player.</summary>
public static class StoreRelease
{
    /// <summary>
    /// The device service's status page for one device, with the address filled in so a phone
    /// that scans the code lands on this device. The query mirrors the device config request.
    /// </summary>
    public static string DeviceStatusUrl(string mac) =>
        "https://device-service.example/status?mac=" + Uri.EscapeDataString(mac) + "&platform=windows";
}
