/*
 * Feeds SRT and WebVTT text through the decode-then-convert path and checks the ASS script that
 * comes out: the style line built from the look, the dialogue lines with their times, and the
 * errors for unusable input. Decode picks the text encoding from a byte-order mark or from UTF-8
 * validity and reports its name.
 */
using System.Text;

namespace PrilaTra.Tests.Playback;

public class TextCaptionsTests
{
    /// <summary>
    /// Every converted script ends with this header followed only by its dialogue lines, so
    /// EndsWith pins the whole cue list.
    /// </summary>
    const string Events = "[Events]\nFormat: Layer,Start,End,Style,Name,MarginL,MarginR,MarginV,Effect,Text\n";

    /// <summary>The loader's own sequence: file bytes decoded, then converted with the saved look.</summary>
    static string Load(byte[] bytes, SubtitleAppearance look) => TextCaptions.Convert(TextCaptions.Decode(bytes, out _), look);

    [Fact]
    public void An_srt_file_becomes_ass_dialogue_with_tags_dropped_and_override_codes_defused()
    {
        // Cue 1 has a one-digit fraction (",5" reads as 1.50). Cue 2 has zero length and is
        // dropped. Cue 3 has trailing text after its end time, which is ignored.
        var srt = "1\r\n00:00:01,5 --> 00:00:04,000\r\n<i>Hello</i> &amp; {world}\r\nsecond \\ line\r\n\r\n" +
                  "2\r\n00:00:05,000 --> 00:00:05,000\r\nZero length\r\n\r\n" +
                  "3\r\n01:02:03,456 --> 01:02:04,000 X1:10\r\nLast\r\n";
        var ass = Load([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(srt)], new SubtitleAppearance());

        Assert.Contains("\nStyle: Galreto,Arial,34,&H0000FFFF,&H0000FFFF,&HFF000000,&HFF000000,0,0,0,0,100,100,0,0,1,0,0,2,28,28,34,1\n", ass);
        // "01:02:03,456" comes out as 1:02:03.45, so milliseconds are cut to hundredths rather
        // than rounded. Braces and the backslash become full-width forms so they cannot open
        // override codes.
        Assert.EndsWith(Events +
            "Dialogue: 0,0:00:01.50,0:00:04.00,Galreto,,0,0,0,,Hello & ｛world｝\\Nsecond ＼ line\n" +
            "Dialogue: 0,1:02:03.45,1:02:04.00,Galreto,,0,0,0,,Last\n", ass);
    }

    [Fact]
    public void A_webvtt_file_keeps_cue_settings_out_and_lets_minutes_run_past_an_hour()
    {
        // The NOTE block, the cue id, the cue settings, the voice tag and the inline timestamp are
        // all skipped. The cue with nothing between its time line and the blank line yields no
        // dialogue.
        var vtt = "WEBVTT\n\nNOTE a comment\n\ncue-1\n00:01.000 --> 00:03.5 align:start position:10%\n<v Bob>Hi</v> <00:00:02.000>there\n\n" +
                  "00:04.000 --> 00:05.000\n\n61:00.000 --> 61:01.000\nLong minute\n";
        var ass = Load(Encoding.UTF8.GetBytes(vtt), new SubtitleAppearance());
        Assert.EndsWith(Events +
            "Dialogue: 0,0:00:01.00,0:00:03.50,Galreto,,0,0,0,,Hi there\n" +
            "Dialogue: 0,1:01:00.00,1:01:01.00,Galreto,,0,0,0,,Long minute\n", ass);
    }

    [Fact]
    public void A_background_draws_a_box_at_the_chosen_transparency_and_size_is_clamped()
    {
        // A size of 200 yields font size 54, and transparency 50 gives alpha 7F on every colour.
        // Border style 3 with outline 2 draws the box.
        var ass = TextCaptions.Convert("00:00:01,000 --> 00:00:02,000\nx\n", new SubtitleAppearance(200, "CYAN", "BLACK", 50));
        Assert.Contains("\nStyle: Galreto,Arial,54,&H7FFFFF00,&H7FFFFF00,&H7F000000,&H7F000000,0,0,0,0,100,100,0,0,3,2,0,2,28,28,34,1\n", ass);
    }

    [Theory]
    [InlineData("00:00:01,000 --> 00:00:02,000\n\n", "No timed captions")]  // a cue without text
    [InlineData("00:00:60,000 --> 00:01:01,000\nx\n", "Invalid caption time")]  // seconds past 59
    [InlineData("1:60:00,000 --> 2:00:00,000\nx\n", "Invalid caption time")]  // minutes past 59 beside hours
    public void Files_without_a_usable_cue_are_refused(string text, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => TextCaptions.Convert(text, new SubtitleAppearance())).Message);

    [Fact]
    public void Subtitle_bytes_are_read_as_utf16_utf8_or_windows_1256()
    {
        Assert.Equal("سلام", TextCaptions.Decode([0xFF, 0xFE, .. Encoding.Unicode.GetBytes("سلام")], out var name));
        Assert.Equal("UTF-16", name);
        Assert.Equal("سلام", TextCaptions.Decode([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes("سلام")], out name));
        Assert.Equal("UTF-16", name);
        Assert.Equal("سلام", TextCaptions.Decode([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("سلام")], out name));
        Assert.Equal("UTF-8", name);
        // Not valid UTF-8: the Arabic Windows code page takes over.
        Assert.Equal("سلام", TextCaptions.Decode([0xD3, 0xE1, 0xC7, 0xE3], out name));
        Assert.Equal("Windows-1256", name);
        // Only the length matters here: one byte over 4 MiB is refused.
        Assert.Throws<InvalidDataException>(() => TextCaptions.Decode(new byte[4 * 1024 * 1024 + 1], out _));
    }
}
