namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Applies a UI update from asynchronous work: at once on the window's thread, otherwise queued
    /// to it.
    /// </summary>
    private void Run(Action update)
    {
        if (window.Dispatcher.CheckAccess()) update();
        else window.Dispatcher.BeginInvoke(update);
    }
}
