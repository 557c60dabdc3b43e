/*
 * Checks that reminder task names are stable for one booking and change when the start time or the
 * account and channel fields change.
 */
using PrilaTra.Core;

namespace PrilaTra.Tests.Playback;

public class ProgrammeReminderTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 20, 0, 0, TimeSpan.Zero);

    static EpgProgramme At(string title, int minutes) => new("ch1", title, "", "", Now.AddMinutes(minutes), Now.AddMinutes(minutes + 30));

    [Fact]
    public void A_booking_keeps_one_task_name_and_another_start_gets_another()
    {
        string name = ProgrammeReminder.Name("S-1-5-21", "acct", "ch1", Now);

        Assert.Equal(name, ProgrammeReminder.Name("S-1-5-21", "acct", "ch1", Now));
        Assert.NotEqual(name, ProgrammeReminder.Name("S-1-5-21", "acct", "ch1", Now.AddMinutes(30)));
        // "acct" with "ch1" and "acctc" with "h1" join to the same text, so a different name shows
        // the fields are not simply run together.
        Assert.NotEqual(name, ProgrammeReminder.Name("S-1-5-21", "acctc", "h1", Now));
        Assert.Matches("^GALRETO-EPG-[0-9A-F]{32}$", name);
    }
}
