/*
 * Turns a subtitle file into ASS script text. Decode picks the text encoding from a byte-order
 * mark, then strict UTF-8, falling back to code page 1256 when the bytes are not valid UTF-8.
 * Convert writes a fixed header and one style built from a SubtitleAppearance, then scans for
 * timing lines of the form start --> end. It takes the following non-blank lines as cue text and
 * emits one Dialogue line per valid cue. Millis and AssTime convert between timing text and
 * milliseconds.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaTra;

internal static class TextCaptions
{
    /// <summary>
    /// Hours are optional, comma or dot separates the fraction, and trailing cue settings are
    /// allowed, e.g. 00:01:02,5 --&gt; 01:03.250 align:start.
    /// </summary>
    private static readonly Regex time = new(
        @"^\s*((?:\d+:)?\d{1,2}:\d{2}[,.]\d{1,3})\s*-->\s*((?:\d+:)?\d{1,2}:\d{2}[,.]\d{1,3})(?:\s+.*)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The fraction is right-padded, so 5 means 500 ms; 1:02:03,45 gives ((1*60+2)*60+3)*1000+450 =
    /// 3723450. Seconds above 59, or minutes above 59 when hours are present, throw, and checked
    /// arithmetic throws on overflow.
    /// </summary>
    private static long Millis(string text)
    {
        var parts = text.Replace(',', '.').Split(':');
        var second = parts[^1].Split('.');
        var minute = long.Parse(parts[^2], CultureInfo.InvariantCulture);
        var last = int.Parse(second[0], CultureInfo.InvariantCulture);
        if (last > 59 || (parts.Length == 3 && minute > 59)) throw new InvalidDataException("Invalid caption time");
        return checked((((parts.Length == 3 ? long.Parse(parts[0], CultureInfo.InvariantCulture) * 60 : 0) + minute) * 60 + last) * 1000
            + int.Parse(second[1].PadRight(3, '0'), CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// ASS times use centiseconds, so milliseconds are truncated; 3723450 gives 1:02:03.45.
    /// </summary>
    private static string AssTime(long ms) => string.Format(CultureInfo.InvariantCulture,
        "{0}:{1:00}:{2:00}.{3:00}", ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, ms / 10 % 100);

    /// <summary>
    /// ASS colours are &amp;HAABBGGRR, so each name maps to blue-green-red order (yellow is
    /// 00FFFF); unknown names become white.
    /// </summary>
    private static string Color(string color, int alpha)
    {
        var rgb = color switch { "YELLOW" => "00FFFF", "CYAN" => "FFFF00", "GREEN" => "00FF00",
            "MAGENTA" => "FF00FF", "BLACK" => "000000", "DARK_GRAY" => "202020", _ => "FFFFFF" };
        return "&H" + alpha.ToString("X2") + rgb;
    }

    internal static string Decode(byte[] bytes, out string name)
    {
        // Input over 4 MB is rejected before any decoding.
        if (bytes.Length > 4 * 1024 * 1024) throw new InvalidDataException("Subtitle exceeds 4 MB.");
        // A UTF-16 byte-order mark selects little- or big-endian decoding and is skipped.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        { name = "UTF-16"; return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2); }
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
        { name = "UTF-16"; return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2); }
        try
        {
            name = "UTF-8";
            // Throwing on invalid bytes is what routes non-UTF-8 input to the code-page fallback;
            // a leading UTF-8 mark is stripped.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Code-page encodings are available only after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            name = "Windows-1256";
            return Encoding.GetEncoding(1256).GetString(bytes);
        }
    }

    internal static string Convert(string source, SubtitleAppearance look)
    {
        var lines = source.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // In ASS a higher alpha is more transparent; Transparency 50 gives 127.
        var alpha = 255 * Math.Clamp(look.Transparency, 0, 100) / 100;
        var boxed = look.Background != "TRANSPARENT";
        var main = Color(look.Color, alpha);
        // With a background, the outline and back colours carry it and BorderStyle 3 with outline
        // 2 draws a box; otherwise BorderStyle 1 with no outline is used.
        var outline = Color(boxed ? look.Background : "BLACK", boxed ? alpha : 255);
        var ass = new StringBuilder(
            "[Script Info]\nScriptType: v4.00+\nPlayResX: 1280\nPlayResY: 720\nScaledBorderAndShadow: yes\nWrapStyle: 0\n\n" +
            "[V4+ Styles]\nFormat: Name,Fontname,Fontsize,PrimaryColour,SecondaryColour,OutlineColour,BackColour,Bold,Italic,Underline,StrikeOut,ScaleX,ScaleY,Spacing,Angle,BorderStyle,Outline,Shadow,Alignment,MarginL,MarginR,MarginV,Encoding\n");
        // Size percent, clamped to 80–160, scales a base of 34 at the 1280x720 play resolution;
        // 120 gives 40.
        ass.Append("Style: Galreto,Arial,").Append(34 * Math.Clamp(look.Size, 80, 160) / 100)
            .Append(',').Append(main).Append(',').Append(main).Append(',').Append(outline).Append(',').Append(outline)
            .Append(",0,0,0,0,100,100,0,0,").Append(boxed ? "3,2" : "1,0")
            .Append(",0,2,28,28,34,1\n\n[Events]\nFormat: Layer,Start,End,Style,Name,MarginL,MarginR,MarginV,Effect,Text\n");
        var count = 0;
        for (var input = 0; input < lines.Length; input++)
        {
            var match = time.Match(lines[input]);
            if (!match.Success) continue;
            var start = Millis(match.Groups[1].Value);
            var end = Millis(match.Groups[2].Value);
            var text = new System.Collections.Generic.List<string>();
            // This loop advances the shared index past the cue text, so scanning resumes after the
            // blank line.
            for (input++; input < lines.Length && !string.IsNullOrWhiteSpace(lines[input]); input++)
            {
                // Tags up to 250 characters are stripped and entities decoded, and backslash and
                // braces become full-width forms so cue text cannot form ASS override codes or
                // line breaks.
                var clean = WebUtility.HtmlDecode(Regex.Replace(lines[input], "<[^>]{1,250}>", ""))
                    .Replace('\\', '＼').Replace('{', '｛').Replace('}', '｝');
                text.Add(clean);
            }
            // Cues with no duration or no text are dropped.
            if (end <= start || text.Count == 0) continue;
            ass.Append("Dialogue: 0,").Append(AssTime(start)).Append(',').Append(AssTime(end))
                .Append(",Galreto,,0,0,0,,").AppendJoin(@"\N", text).Append('\n');
            count++;
        }
        if (count == 0) throw new InvalidDataException("No timed captions were found.");
        return ass.ToString();
    }
}
