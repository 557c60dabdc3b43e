namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>Playback needs this device's app access to be granted and unexpired right now.</summary>
    private bool DeviceAllowsPlayback() => DeviceAccessState.AllowsPlayback(deviceAccess, DateTimeOffset.UtcNow);

    /// <summary>The relay core reports changes from its own threads; the badge is redrawn on the UI thread.</summary>
    private void RelayNotify() => window.Dispatcher.BeginInvoke(new Action(UpdateRelayBadge));
}
