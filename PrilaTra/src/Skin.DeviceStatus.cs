using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace PrilaTra;

internal sealed partial class Skin
{
    enum DeviceAccessCheckState { Idle, Checking }

    // Raised when deviceAccess changes, so an open device page shows the new decision.
    static event Action? deviceAccessChanged;
    string deviceStatusText = "";
    DeviceAccessCheckState deviceCheckState;

    /// <summary>
    /// The device address the relay, the licence service and transfers know this Windows
    /// install by: the identity kept in the data root, made once on first use.
    /// </summary>
    static string DeviceMac() => RelayHost.Identity(RelayHost.SettingsRoot);

    // Legal pages and the device status website open in the default browser.
    void LegalLink(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    // The sample film opens in the window's own sample player: the public copy, with no playlist
    // or account, so the empty home and the device page can offer it too.
    void OpenPublicSample() => Call(window, "OpenSampleFilm", false);

    /// <summary>
    /// A QR code of the address, drawn with hard pixel edges so phones read it at any size.
    /// </summary>
    static Image AccountQr(string url, string name, int size)
    {
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(new PngByteQRCode(data).GetGraphic(8));
        bitmap.EndInit();
        bitmap.Freeze();
        var image = new Image { Source = bitmap, Width = size, Height = size, Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetName(image, name);
        return image;
    }

    /// <summary>
    /// The first visit of a run pulls the device decision; later visits show the one held.
    /// </summary>
    async void LoadDeviceAccess()
    {
        if (deviceAccess != DeviceAccessState.PendingFirstPull || deviceRefresh != null) return;
        deviceAccess = await DeviceAccessCheckAsync(CancellationToken.None);
        deviceAccessChanged?.Invoke();
    }

    /// <summary>
    /// Asks the licence service about this device. Callers that arrive while a check runs share
    /// it; leaving the page cancels only the wait. A device the service could not confirm gets
    /// the blocking Contact state, never a grant.
    /// </summary>
    async Task<DeviceAccessState> DeviceAccessCheckAsync(CancellationToken page)
    {
        string mac = DeviceMac();
        if (deviceRefresh is not { IsCompleted: false } || deviceCacheMac != mac)
        {
            deviceCacheMac = mac;
            deviceRefresh = CheckDevice(mac);
        }
        Task<DeviceConfig> refresh = deviceRefresh;
        try { return (await refresh.WaitAsync(page)).Decision; }
        catch (Exception error) when (error is not OperationCanceledException || !page.IsCancellationRequested)
        {
            Hook.Log("DEVICE_ACCESS " + error.GetBaseException().GetType().Name);
            return DeviceAccessState.Contact;
        }
        finally { deviceCheckState = DeviceAccessCheckState.Idle; }
    }

    async Task<DeviceConfig> CheckDevice(string mac)
    {
        using HttpClient http = RelayCore.Client();
        return await new DeviceAccessClient(http).Check(mac, DeviceProof, CancellationToken.None);
    }
}
