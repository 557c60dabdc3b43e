using PrilaTra.Core;
using PrilaTra.Desktop;

namespace PrilaTra.Tests.Desktop;

public class RecordingTests
{
    [Fact]
    public void A_recording_is_listed_under_the_file_name_and_written_to_the_whole_path()
    {
        var entry = RecordingService.Entry(new Channel { Name = "Sport 1", Url = "http://provider.example/live/1.ts" }, Path.Combine("rec", "Final match.ts"), DateTimeOffset.UnixEpoch);
        // The recordings page opens the file from wherever the program runs, so the path is full.
        Assert.Equal(Path.GetFullPath(Path.Combine("rec", "Final match.ts")), entry.FilePath);
        Assert.Equal(("Final match", "Sport 1", true), (entry.DisplayName, entry.ChannelName, entry.IsActive));

        // Backslashes and quotes of a Windows path survive the engine's option parser.
        Assert.Equal(@":sout=#std{access=file,mux=ts,dst=""C:\\Rec\\The \""final\"" it\'s.ts""}",
            RecordingService.Output(@"C:\Rec\The ""final"" it's.ts"));
    }
}
