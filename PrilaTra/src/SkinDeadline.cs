using System.Windows;

namespace PrilaTra;

internal static class SkinDeadline
{
    /// <summary>
    /// Queues work for the UI thread from a continuation that may run anywhere. Once the
    /// application has gone there is no UI left to update, so the work is dropped.
    /// </summary>
    internal static void RunUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);
}
