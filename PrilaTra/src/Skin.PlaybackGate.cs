namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// The licence gate: playback needs this device's app access to be granted and unexpired right
    /// now. A refusal opens the device access page, which shows the decision and its reload.
    /// </summary>
    private bool DeviceAllowsPlayback()
    {
        if (DeviceAccessState.AllowsPlayback(deviceAccess, DateTimeOffset.UtcNow)) return true;
        if (trail.Now.Page != "device-access") Enter(new Place("device-access", "", ""));
        return false;
    }

    /// <summary>The relay core reports changes from its own threads; the badge is redrawn on the UI thread.</summary>
    private void RelayNotify() => window.Dispatcher.BeginInvoke(new Action(UpdateRelayBadge));
}
