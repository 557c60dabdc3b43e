/*
 * Checks that native LibVLC loads and works. It initializes the core and lets the caller confirm
 * the load. It then creates an instance with dummy audio and video outputs and no hardware
 * decoding, and rejects it unless it is 3.x with both audio and video filters. Given a test clip
 * path, it plays the clip and requires at least three decoded and three displayed frames.
 */
using System.Diagnostics;
using System.IO;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
namespace PrilaTra;
static class VlcCapability
{
    internal static void Validate(string dir, string? media, Action verifyLoaded, Action<string> log)
    {
        // Windows supplies an absolute native directory; elsewhere LibVLCSharp's default load order applies.
        LibVLCSharp.Shared.Core.Initialize(OperatingSystem.IsWindows() ? dir : null);
        verifyLoaded();
        using var vlc = new LibVLC("--ignore-config", "--no-plugins-cache", "--no-video-title-show",
            "--no-media-library", "--vout=dummy", "--aout=dummy", "--avcodec-hw=none");
        string version = vlc.Version; int audio = vlc.AudioFilters.Count(), video = vlc.VideoFilters.Count();
        log($"FILTERS native={version} audio={audio} video={video}");
        // Only the native 3.x series is accepted.
        if (!version.StartsWith("3.", StringComparison.Ordinal) || audio == 0 || video == 0)
            throw new InvalidOperationException("Incompatible LibVLC version or no usable filters.");
        using var player = new MediaPlayer(vlc);
        // A null or blank media path ends validation after the version and filter checks.
        if (string.IsNullOrWhiteSpace(media)) return;
        if (!File.Exists(media)) throw new FileNotFoundException("Test clip missing.", media);
        // Play the local clip until three pictures are decoded and displayed.
        using var item = new Media(vlc, Path.GetFullPath(media), FromType.FromPath);
        if (!player.Play(item)) throw new InvalidOperationException("Native player could not open the local test clip.");
        var wait = Stopwatch.StartNew(); int decoded = 0, displayed = 0;
        try
        {
            // Statistics are polled every 50 ms for at most 15 seconds. The loop stops early once
            // the player ends or errors, and the counts are then judged below.
            while (wait.Elapsed < TimeSpan.FromSeconds(15))
            {
                var stats = item.Statistics; decoded = stats.DecodedVideo; displayed = stats.DisplayedPictures;
                if (decoded >= 3 && displayed >= 3 ||
                    player.State is VLCState.Ended or VLCState.Error) break;
                Thread.Sleep(50);
            }
        }
        finally { player.Stop(); }
        log($"LOCAL_VIDEO decoded={decoded} displayed={displayed}");
        if (decoded < 3 || displayed < 3)
            throw new InvalidDataException("The local clip did not produce three decoded and output frames.");
    }
}
