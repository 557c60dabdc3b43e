using PrilaTra.Core;

namespace PrilaTra.Tests.Playback;

public class ProgrammeReminderTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 20, 0, 0, TimeSpan.Zero);

    static EpgProgramme At(string title, int minutes) => new("ch1", title, "", "", Now.AddMinutes(minutes), Now.AddMinutes(minutes + 30));

    [Fact]
    public void Only_programmes_not_yet_started_are_bookable_soonest_first()
    {
        var rows = new[] { At("Later", 90), At("Running", -10), At("Starting now", 0), At("Next", 30) };

        Assert.Equal(["Next", "Later"], ProgrammeReminder.Coming(rows, Now).Select(p => p.Title));
    }

    [Fact]
    public void A_booking_keeps_one_task_name_and_another_start_gets_another()
    {
        string name = ProgrammeReminder.Name("S-1-5-21", "acct", "ch1", Now);

        Assert.Equal(name, ProgrammeReminder.Name("S-1-5-21", "acct", "ch1", Now));
        Assert.NotEqual(name, ProgrammeReminder.Name("S-1-5-21", "acct", "ch1", Now.AddMinutes(30)));
        Assert.NotEqual(name, ProgrammeReminder.Name("S-1-5-21", "acctc", "h1", Now));
        Assert.Matches("^GALRETO-EPG-[0-9A-F]{32}$", name);
    }
}
