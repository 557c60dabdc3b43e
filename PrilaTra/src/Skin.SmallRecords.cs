/*
 * Small nested holder types for Skin: control groups for route rows and settings frames,
 * remembered search state with a return point, timestamped playlist samples, portal sessions, and
 * a counter that changes each time network addresses change.
 */
using System;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Controls;


namespace PrilaTra;

internal sealed partial class Skin
{
    private sealed partial record SearchInventory
    {
    }

    private sealed record RouteRow(Button Button, TextBlock Title, TextBlock Help, TextBlock Value, ContentControl Icon);

    /// <summary>
    /// Remember overwrites query, focus key, index and scope together but leaves RestoreFocus as it
    /// was, so callers set that flag on their own.
    /// </summary>
    private sealed class SearchSurfaceMemory
    {
        internal string Query = "";
        internal bool Whole;
        internal bool RestoreFocus;
        internal string FocusKey;
        internal int FocusIndex;

        /// <summary>Records the query, scope and focused result to restore when the surface is rebuilt.</summary>
        internal void Remember(string query, string focusKey, int focusIndex, bool whole)
        {
            Query = query;
            FocusKey = focusKey;
            FocusIndex = focusIndex;
            Whole = whole;
        }
    }

    private sealed record SearchReturnPoint(Place Origin, string Folder, SearchSurfaceMemory Memory, string Address);

    private sealed record SettingsFrameParts(Grid Region, ScrollViewer Scroll, Button SectionButton);

    private sealed record SourceObservation(DateTimeOffset At, PlaylistDiagnostics.Sample Sample);

    private static class DirectNetworkScope
    {
        /// <summary>
        /// Starts at zero and only ever increases, once per address-change notification.
        /// </summary>
        private static long generation;

        static DirectNetworkScope()
        {
            try
            {
                // Interlocked keeps each increment atomic even if notifications overlap with
                // reads.
                NetworkChange.NetworkAddressChanged += (_, _) => Interlocked.Increment(ref generation);
            }
            catch (NetworkInformationException)
            {
                // Some platform/container combinations expose no address
                // notifications. The scope remains constant.
            }
            catch (PlatformNotSupportedException)
            {
            }
        }

        /// <summary>
        /// Reads like "0" until any change, then "1", "2" and so on, so two differing strings mean
        /// the addresses changed in between.
        /// </summary>
        internal static string Current => Volatile.Read(ref generation).ToString(CultureInfo.InvariantCulture);
    }

    private sealed record PortalSession(string Portal, string Mac, StalkerGateway Gateway, SectionDirectory Dir, CancellationTokenRegistration Registration);
}
