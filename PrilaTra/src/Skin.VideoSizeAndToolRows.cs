/*
 * Picks a picture-size mode from a session override, a per-content or per-series saved choice, or
 * the global default, and applies it to the LibVLC player. It also builds the rows of the player
 * tools panel. ApplyFit and VideoInfo take the tuner's _gate lock before they read _activeMedia.
 * ChooseSize stores the chosen mode in one of three scopes, clears appliedLayout so ApplyFit
 * pushes the layout again, and then persists the options. DrawTools builds a fingerprint of
 * everything the rows show and rebuilds only when it changes or is forced. It reuses elements by
 * Uid through ToolRows, reorders the panel in place and restores keyboard focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrilaTra;

internal sealed partial class Skin
{
    /// <summary>
    /// Chooses among enabled buttons only: first the one whose AutomationId equals rowId, then the
    /// one tagged "selected", then the first enabled one. If no button is enabled, nothing gets
    /// focus.
    /// </summary>
    private void FocusToolRow(string rowId = null)
    {
        if (toolsBody == null) return;
        var rows = toolsBody.Children.OfType<Button>().Where(b => b.IsEnabled).ToList();
        var row = rows.FirstOrDefault(b => rowId != null && AutomationProperties.GetAutomationId(b) == rowId) ??
                  rows.FirstOrDefault(b => Equals(b.Tag, "selected")) ?? rows.FirstOrDefault();
        if (row != null) { row.Focus(); row.BringIntoView(); }
    }
    private string DetectedDefinition(object player)
    {
        // Returns "" unless the first flag of activeTune is set and observedMedia is still the
        // tuner's active media. This keeps an earlier observation from labelling a newly tuned
        // stream.
        if (activeTune?.First != true || observedMedia == null ||
            player is not LibVLCSharp.Shared.MediaPlayer mp ||
            observedMedia != Field(Field(window, "_tuner"), "_activeMedia")) return "";
        uint w = 0, h = 0;
        // A false return from Size means no dimensions are known, so no definition is given.
        return mp.Size(0, ref w, ref h) ? VideoSizePolicy.Definition(w, h) : "";
    }
    private string VideoInfo(object player)
    {
        // Builds up to three lines in this order: definition with pixel size, codec, and frame
        // rate.
        if (player is not LibVLCSharp.Shared.MediaPlayer mp) return L("Video information is not available yet.", "اطلاعات ویدئو هنوز در دسترس نیست.");
        uint videoWidth = 0, videoHeight = 0;
        // The result of Size is not checked here; the zero checks below keep a failed read from
        // adding a line.
        mp.Size(0, ref videoWidth, ref videoHeight);
        var lines = new List<string>();
        if (activeTune?.First == true && videoWidth > 0 && videoHeight > 0)
        {
            string quality = VideoSizePolicy.Definition(videoWidth, videoHeight);
            lines.Add(quality + "  ·  " + videoWidth + "×" + videoHeight);
        }
        var tuner = Field(window, "_tuner");
        var gate = Field(tuner, "_gate");
        if (gate != null)
        {
            // The active media and its track list are read under the same lock that ApplyFit uses.
            lock (gate)
            {
                if (Field(tuner, "_activeMedia") is LibVLCSharp.Shared.Media media)
                {
                    var track = media.Tracks.FirstOrDefault(t => t.TrackType == LibVLCSharp.Shared.TrackType.Video);
                    // A track whose Codec is 0 adds no codec line.
                    if (track.Codec != 0)
                    {
                        // The codec is a four-byte code packed into a uint. Its bytes are taken in
                        // machine order, any byte outside printable ASCII (32–126) is dropped, and
                        // surrounding spaces are trimmed. If nothing is left, no line is added.
                        string fourcc = new string(BitConverter.GetBytes(track.Codec)
                            .Where(b => b >= 32 && b < 127).Select(b => (char)b).ToArray()).Trim();
                        if (fourcc.Length > 0) lines.Add(L("Codec  ", "کدک  ") + fourcc);
                    }
                }
            }
        }
        float fps = mp.Fps;
        // The frame rate is shown with two decimals, so 25 becomes "25.00 fps". A zero or negative
        // rate is left out.
        if (fps > 0) lines.Add(fps.ToString("0.00") + " fps");
        return lines.Count > 0 ? string.Join("\n", lines) : L("Video information is not available yet.", "اطلاعات ویدئو هنوز در دسترس نیست.");
    }

    /// <summary>
    /// Returns "" for anything that is not a Series item. When the item has no SeriesId, it falls
    /// back on the SeriesKey saved on the open series-detail page. That fallback is used only when
    /// the play order is that page's shelf list and the current index points at the playing item.
    /// </summary>
    private string SeriesSizeKey()
    {
        object item = PlayingItem;
        if (Txt(item, "MediaKind") != "Series") return "";
        string seriesId = Txt(item, "SeriesId");
        if (seriesId == "")
        {
            var place = trail.Now;
            if (place != null && place.Page == "series-detail" && place.Id == Selected &&
                vodSelections.TryGetValue(place.Tab, out var vod) &&
                ReferenceEquals(playOrder, vod.Shelf?.All) && playOrder != null &&
                playIndex >= 0 && playIndex < playOrder.Count &&
                ReferenceEquals(item, playOrder[playIndex].Item))
            {
                string saved = vod.Title.SeriesKey;
                // "id:42" gives "42", while a "name:" key is kept whole. Any other form leaves
                // seriesId empty, so the method returns "".
                if (saved.StartsWith("id:", StringComparison.Ordinal)) seriesId = saved.Substring(3);
                else if (saved.StartsWith("name:", StringComparison.Ordinal)) seriesId = saved;
            }
        }
        // The key combines Selected with a "video-series" prefix, so series entries do not collide
        // with per-content keys in VideoSizes.
        return seriesId == "" ? "" : PlayerPrefs.Key(Selected, "video-series\n" + seriesId);
    }

    /// <summary>
    /// A session override wins. Otherwise VideoSizePolicy.Effective resolves the mode from the
    /// content key, the series key and the global ScreenFit.
    /// </summary>
    private string EffectiveSize() => sessionSize ?? VideoSizePolicy.Effective(options.VideoSizes, CurrentKey(), SeriesSizeKey(), options.ScreenFit);

    /// <summary>
    /// A null mode means inherit. In a saved scope it removes the entry; in the global scope it
    /// resets ScreenFit to "Auto".
    /// </summary>
    private void ChooseSize(string mode, object player)
    {
        // The series scope writes under the series key and every other scope under the content
        // key. Either key can be "".
        string exactKey = pictureScope == "series" ? SeriesSizeKey() : CurrentKey();
        // The session override is cleared first so the stored choice below takes effect.
        sessionSize = null;
        if (pictureScope == "global")
            options.ScreenFit = mode ?? "Auto";
        else if (exactKey == "")
            sessionSize = mode;
        else if (mode == null)
            options.VideoSizes.Remove(exactKey);
        else
            options.VideoSizes[exactKey] = mode;
        // Clearing appliedLayout forces ApplyFit to write the layout even when it equals the last
        // one applied.
        appliedLayout = null;
        ApplyFit(player);
        Persist();
    }

    private void ApplyFit(object player)
    {
        if (!(player is LibVLCSharp.Shared.MediaPlayer mp) || window.FindName("VideoViewHost") is not FrameworkElement host) return;
        var scale = VisualTreeHelper.GetDpi(host);
        // The host size is converted from device-independent units to physical pixels. For
        // example, 1280 wide at DpiScaleX 1.5 becomes 1920.
        int width = (int)Math.Round(host.ActualWidth * scale.DpiScaleX);
        int height = (int)Math.Round(host.ActualHeight * scale.DpiScaleY);
        string mode = EffectiveSize();
        VideoSource source = default;
        var tuner = Field(window, "_tuner");
        var gate = Field(tuner, "_gate");
        if (gate == null) return;
        lock (gate)
        {
            // Does nothing unless mp is still the tuner's active player with an active media.
            if (mp != Field(tuner, "_activePlayer") || !(Field(tuner, "_activeMedia") is LibVLCSharp.Shared.Media media)) return;
            // A different media object resets appliedLayout, so the same layout is written again
            // for the new stream.
            if (!ReferenceEquals(sizedMedia, media)) { sizedMedia = media; appliedLayout = null; }
            // "Auto" and "Best fit" are resolved without source dimensions, so source stays
            // default.
            if (mode != "Auto" && mode != "Best fit")
            {
                var tracks = media.Tracks.Where(t => t.TrackType == LibVLCSharp.Shared.TrackType.Video).ToArray();
                if (tracks.Length > 0)
                {
                    // Uses the track that matches the player's current VideoTrack, and falls back
                    // to the first video track.
                    var video = tracks.FirstOrDefault(t => t.Id == mp.VideoTrack, tracks[0]).Data.Video;
                    source = new VideoSource(video.Width, video.Height, video.SarNum, video.SarDen,
                        video.Orientation == LibVLCSharp.Shared.VideoOrientation.LeftTop ||
                        video.Orientation == LibVLCSharp.Shared.VideoOrientation.RightTop ||
                        video.Orientation == LibVLCSharp.Shared.VideoOrientation.LeftBottom ||
                        video.Orientation == LibVLCSharp.Shared.VideoOrientation.RightBottom);
                }
                else
                {
                    // Without a track list, it falls back to the player's reported size with
                    // square pixels and no rotation.
                    uint w = 0, h = 0;
                    if (mp.Size(0, ref w, ref h))
                        source = new VideoSource(w, h, 1, 1, false);
                }
            }
            var layout = VideoSizePolicy.Resolve(mode, width, height, source);
            // A null layout, or one equal to what was last applied, leaves the player untouched.
            if (layout == null || layout == appliedLayout) return;
            // Crop is cleared before aspect and scale are set, so a previous crop does not combine
            // with the new layout.
            mp.CropGeometry = null;
            mp.AspectRatio = layout.Value.Aspect;
            mp.Scale = layout.Value.Scale;
            appliedLayout = layout;
        }
    }

    private void DrawTools(bool force)
    {
        var panel = toolsBody;
        var win = toolsWindow;
        if (panel == null || win == null) return;
        try
        {
            toolsHeading.Text = ToolsTitle(toolsTab);
            var player = NativePlayer;
            var currentMedia = Field(Field(window, "_tuner"), "_activeMedia");
            // Shows the waiting hint until the observed player, media and sound key match the
            // current ones. The "waiting" signature keeps the hint from being rebuilt on every
            // call.
            if (player == null || observed != player || observedMedia != currentMedia || soundKey != CurrentKey())
            {
                if (toolsSig != "waiting") { panel.Children.Clear(); Hint(panel, L("Waiting for the player…", "در انتظار پلیر…")); toolsSig = "waiting"; }
                return;
            }
            // Data is gathered only for the visible tab. Other tabs get fixed placeholder values
            // so they do not change the fingerprint.
            bool tracks = toolsTab == "tracks", more = toolsTab == "more";
            List<TrackChoice> audio = tracks ? Tracks(player, true) : new List<TrackChoice>();
            List<TrackChoice> subs = tracks ? Tracks(player, false) : new List<TrackChoice>();
            int audioTrack = tracks ? Track(player, true) : -1, subTrack = tracks ? Track(player, false) : -1, delay = tracks ? Delay(player) : 0;
            string key = CurrentKey();
            bool saved = options.SoundMemory.ContainsKey(key);
            string info = toolsTab == "screen" ? VideoInfo(player) : "";
            int volume = more ? Convert.ToInt32(Prop(State, "VolumeLevel")) : 0;
            var moreActions = new List<(string id, string label)>
            {
                ("GuideGridButton", L("Programme guide", "راهنمای برنامه")), ("RestartButton", L("Restart stream", "پخش دوباره")),
                ("RecordButton", L("Start recording", "شروع ضبط")), ("StopRecordingButton", L("Stop recording", "توقف ضبط")),
                ("FavoriteButton", L("Favorite folders", "پوشه‌های علاقه‌مندی"))
            };
            // Inserting at index 1 puts the reminders action right after the programme guide.
            if (IsLivePlayer) moreActions.Insert(1, ("reminders", L("Programme reminders", "یادآوری برنامه‌ها")));
            if (window.FindName("GoLiveButton") is Button goLive && goLive.Visibility == Visibility.Visible && goLive.IsEnabled) moreActions.Add(("GoLiveButton", L("Return to live", "بازگشت به پخش زنده")));
            if (window.FindName("RetryPlaybackButton") is Button retry && retry.Visibility == Visibility.Visible && retry.IsEnabled) moreActions.Add(("RetryPlaybackButton", L("Retry playback", "تلاش دوباره برای پخش")));
            // The fingerprint joins every value the rows depend on. When it equals toolsSig and
            // force is false, the panel is left as it is.
            var fp = string.Join("|", new object[] { toolsTab, key, audioTrack, subTrack, delay, saved, EffectiveSize(), pictureScope, playerMessage, info, volume,
                string.Join(";", audio), string.Join(";", subs), more ? string.Join(",", moreActions.Select(ToolState)) : "",
                toolsTab == "reminders" ? string.Join(",", reminders.Select(r => r.Name + r.Booked)) + (reminderItem == PlayingItem) : "" });
            if (!force && fp == toolsSig) return;
            toolsSig = fp;
            var focused = Keyboard.FocusedElement as Button;
            // The focused row's AutomationId is kept so focus can return to the same row after the
            // rebuild.
            string focusedId = focused != null && panel.Children.Contains(focused) ? AutomationProperties.GetAutomationId(focused) : null;
            // Existing elements with a non-empty Uid are indexed so ToolRows can reuse them. Uids
            // must be distinct here, since ToDictionary throws on a repeated key.
            var old = panel.Children.OfType<FrameworkElement>().Where(b => b.Uid != "")
                .ToDictionary(b => b.Uid, StringComparer.Ordinal);
            var wanted = new List<FrameworkElement>();
            // Commands are registered again as the rows are added below.
            toolCommands.Clear();
            var toolRows = new ToolRows { owner = this, old = old, wanted = wanted, p = player, currentMedia = currentMedia, key = key, audio = audio, subs = subs, saved = saved, volume = volume };
            // These local helpers forward to toolRows, which appends each element to wanted in
            // call order. That order becomes the panel order.
            void Placeholder(string name) => toolRows.AddSection(name);
            void ToolRow(string id, string label, Action run, bool active = false, bool enabled = true) => toolRows.AddCommand(id, label, run, active, enabled);
            void Info(string id, string value, int size = 15, string color = "#F3EDEE") => toolRows.AddText(id, value, size, color);
            if (tracks)
            {
                Placeholder(L("Audio", "صدا"));
                // With no audio tracks, a single row with no action stands in for the list.
                if (audio.Count == 0) ToolRow("audio-none", L("Original / unavailable", "اصلی / در دسترس نیست"), null);
                foreach (var t in audio) ToolRow("audio-" + t.Id, TrackName(t), () => toolRows.PickTrack(true, t.Id), active: t.Id == audioTrack);
                Placeholder(L("Audio delay", "تأخیر صدا"));
                // The delay moves in 50 ms steps within ±5000 ms. At 4950 the plus row is enabled;
                // at 5000 it is disabled.
                ToolRow("delay-minus", "−50 ms", () => toolRows.SetDelay(delay - 50), enabled: delay > -5000);
                // Positive values get a sign: 150 shows as "+150 ms" and −50 as "-50 ms".
                string value = (delay > 0 ? "+" : "") + delay + " ms";
                ToolRow("delay-reset", L("Reset to 0 ms (current ", "بازنشانی به صفر (فعلی: ") + value + ")", () => toolRows.SetDelay(0), active: delay == 0);
                ToolRow("delay-plus", "+50 ms", () => toolRows.SetDelay(delay + 50), enabled: delay < 5000);
                // Without a content key there is nothing to remember under, so the row is
                // disabled.
                ToolRow("remember", L("Remember for this channel: ", "ذخیره برای این کانال: ") + (saved ? L("On", "روشن") : L("Off", "خاموش")), () => toolRows.ToggleSoundMemory(), active: saved, enabled: key != "");
                Placeholder(L("Subtitles", "زیرنویس"));
                ToolRow("sub-off", L("Off", "خاموش"), () => toolRows.PickTrack(false, -1), active: subTrack < 0);
                foreach (var t in subs) ToolRow("sub-" + t.Id, TrackName(t), () => toolRows.PickTrack(false, t.Id), active: t.Id == subTrack);
                ToolRow("sub-file", L("Open text subtitle file…", "باز کردن فایل زیرنویس متنی…"), () => toolRows.LoadCaption());
            }
            else if (toolsTab == "screen")
            {
                Info("video-info", info);
                Placeholder(L("Picture size", "اندازهٔ تصویر"));
                ToolRow("scope-content", L("This content", "این محتوا"), () => SetPictureScope("content"), active: pictureScope == "content");
                // The series scope is offered only when a series key resolves for the playing
                // item.
                if (SeriesSizeKey() != "") ToolRow("scope-series", L("This series", "این مجموعه"), () => SetPictureScope("series"), active: pictureScope == "series");
                ToolRow("scope-global", L("Global default", "پیش‌فرض همه"), () => SetPictureScope("global"), active: pictureScope == "global");
                ToolRow("mode-inherit", pictureScope == "global" ? L("Reset global default to Auto", "بازنشانی پیش‌فرض به خودکار") : L("Inherit default", "استفاده از پیش‌فرض"), () => ChooseSize(null, player));
                // The active mode row follows EffectiveSize, so an inherited mode is also marked.
                foreach (string m in VideoSizePolicy.Modes) ToolRow("mode-" + m, m, () => ChooseSize(m, player), active: m == EffectiveSize());
            }
            else if (toolsTab == "reminders")
            {
                // The rows belong to the channel they were read for; after another tune none is
                // offered.
                var rows = reminderItem == PlayingItem ? reminders : new List<ProgrammeBooking>();
                if (rows.Count == 0) Info("reminders-none", L("No coming programmes in this channel's guide.", "برنامهٔ آینده‌ای در راهنمای این کانال نیست."));
                foreach (var r in rows) ToolRow("reminder-" + r.Name, r.Label, () => ToggleReminder(r), active: r.Booked);
            }
            else
            {
                Placeholder(L("Volume", "میزان صدا"));
                // A negative volume is shown as "—" and disables both volume rows. Raising is
                // capped below 150.
                Info("volume", volume >= 0 ? volume + "%" : "—", size: 15, color: "#BBBBBB");
                ToolRow("volume-down", L("Volume −5", "صدای کمتر"), () => toolRows.VolumeDown(), enabled: volume > 0);
                ToolRow("volume-up", L("Volume +5", "صدای بیشتر"), () => toolRows.VolumeUp(), enabled: volume >= 0 && volume < 150);
                Placeholder(L("Playback", "پخش"));
                // Each playback action is enabled according to ToolEnabled(id) rather than the
                // button state seen above.
                foreach (var (id, label) in moreActions) ToolRow(id, label, () => RunPlayerAction(win, id), enabled: ToolEnabled(id));
            }
            if (playerMessage != "") Info("notice", playerMessage, size: 14, color: "#BBB2C1");
            // Unwanted children are removed from the end backwards so the remaining indices stay
            // valid during removal.
            for (int i = panel.Children.Count - 1; i >= 0; i--)
                if (!wanted.Contains((FrameworkElement)panel.Children[i]))
                    panel.Children.RemoveAt(i);
            // Each wanted element is then moved to index i only if it is elsewhere. Reused
            // elements already in place are not detached.
            for (int i = 0; i < wanted.Count; i++)
            {
                var element = wanted[i];
                if (panel.Children.IndexOf(element) != i)
                {
                    if (panel.Children.Contains(element)) panel.Children.Remove(element);
                    panel.Children.Insert(i, element);
                }
            }
            if (focusedId != null)
            {
                var currentFocus = Keyboard.FocusedElement as Button;
                // Focus is restored only if the rebuild left no button with keyboard focus.
                if (currentFocus == null || !currentFocus.IsKeyboardFocused) FocusToolRow(focusedId);
            }
        }
        catch (Exception ex) when (ex is System.Reflection.TargetInvocationException || ex is ObjectDisposedException || ex is InvalidOperationException)
        {
            // An empty signature never equals a built fingerprint, which always contains "|". So
            // the next call redraws in full.
            toolsSig = "";
        }
    }
}
