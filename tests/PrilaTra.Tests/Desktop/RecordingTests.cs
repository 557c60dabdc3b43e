using PrilaTra.Core;

namespace PrilaTra.Tests.Desktop;

public class RecordingTests
{
    [Fact]
    public void A_recording_row_is_read_back_only_for_its_playlist_and_an_oversized_index_is_refused()
    {
        using var folder = new TempFolder();
        var store = new ConfigStore(folder.Path);
        var index = store.LoadRecordingIndex("acct");
        index.Entries.Add(new RecordingEntry { Id = "r1", ChannelName = "Sport 1", DisplayName = "Final match", Status = "Recording", IsActive = true });
        store.SaveRecordingIndex("acct", index);

        // A fresh ConfigStore on the same folder reads the row, so the index comes from disk.
        var row = Assert.Single(new ConfigStore(folder.Path).LoadRecordingIndex("acct").Entries);
        Assert.Equal(("r1", "Final match", true), (row.Id, row.DisplayName, row.IsActive));
        // Indexes are kept per playlist key, and another key sees no entries.
        Assert.Empty(store.LoadRecordingIndex("other").Entries);

        var file = Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "recordings")));
        // 4 * 1024 * 1024 + 1 = 4,194,305 bytes is one byte over the 4 MiB limit.
        File.WriteAllBytes(file, new byte[4 * 1024 * 1024 + 1]);
        Assert.Throws<InvalidDataException>(() => store.LoadRecordingIndex("acct"));
    }
}
